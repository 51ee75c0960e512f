/*
 * Declares a by-name method invoker, the empty IPlugin marker that BaseRadio implements, and
 * plugin kinds.
 */
using System;
namespace URadioServer
{
    public interface IPluginInvoker
    {
        Object InvokeMethod(String method, params Object[] args);
    }

    public interface IPlugin
    {
    }

    public enum PluginTypes
    {
        RadioDriver,
        AudioRecorder
    }
}
