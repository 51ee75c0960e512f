/*
 * Dispatches diagnostic commands that arrive as CciCommand objects. ProcessCci switches on the
 * command name. Most commands answer through cmd.Return with memory, thread, performance-counter
 * or USB device details, while a few act on the runtime or the process and send no reply. A single
 * performance counter is kept in a static field that every caller shares, so perf init must come
 * before perf get or getraw.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using UCIS;
using UCIS.Cci;
using System.Diagnostics;

namespace URadioServer {
	class Diagnostics {
		private static PerformanceCounter perfcnt;

		public static void ProcessCci(CciCommand cmd) {
			// Command names are matched exactly, and a command with no matching case falls through
			// without a reply.
			switch (cmd.Command) {
				case "fatalex":
					// The exception is thrown on a thread-pool thread where nothing catches it,
					// which in .NET ends the whole process; the command itself gets no reply.
					ThreadPool.QueueUserWorkItem((state) => { throw new Exception("User initiated fatal exception"); });
					break;
				case "gccollect":
					// Forces a full collection of every generation and sends no reply.
					GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
					return;
				case "gcmem":
					// Passing false reports the current estimate without first waiting for a
					// collection.
					cmd.Return((int)GC.GetTotalMemory(false));
					return;
				case "echo":
					cmd.Return(cmd.GetArgument(0));
					return;
				case "ping":
					cmd.Return();
					return;
				case "threads": {
						UThreadPool pool = UThreadPool.DefaultPool;
						int procWorkerThreadsMin, procWorkerThreadsMax;
						int procCompletionThreadsMin, procCompletionThreadsMax;
						int procWorkerThreads;
						int procCompletionThreads;
						// The runtime pool's minimum, maximum and available counts are read
						// separately from the UThreadPool figures; busy runtime workers equal
						// maximum minus available.
						ThreadPool.GetMinThreads(out procWorkerThreadsMin, out procCompletionThreadsMin);
						ThreadPool.GetMaxThreads(out procWorkerThreadsMax, out procCompletionThreadsMax);
						ThreadPool.GetAvailableThreads(out procWorkerThreads, out procCompletionThreads);
						cmd.Return(new StringBuilder()
							.Append("Alive: ").Append(pool.ThreadsAlive)
							.Append("; Busy: ").Append(pool.ThreadsBusy)
							.Append("; Idle: ").Append(pool.ThreadsIdle)
							.Append("; Process: ").Append(Process.GetCurrentProcess().Threads.Count)
							.Append("; System worker threads (avail/min/max): ")
							.Append(procWorkerThreads).Append(" / ").Append(procWorkerThreadsMin).Append(" / ").Append(procWorkerThreadsMax)
							.Append("; Completion ports (avail/min/max): ")
							.Append(procCompletionThreads).Append(" / ").Append(procCompletionThreadsMin).Append(" / ").Append(procCompletionThreadsMax)
							.ToString()
						);
					}
					return;
				case "perf":
					switch (cmd.GetArgument(0)) {
						case "init":
							// The previous counter is closed before it is replaced, so only one is
							// open; the final true opens the new one read-only.
							if (perfcnt != null) perfcnt.Close();
							perfcnt = new PerformanceCounter(cmd.GetArgument(1), cmd.GetArgument(2), cmd.GetArgument(3), true);
							// For rate counters the first NextValue is 0 because a rate needs two
							// samples, so later get calls give the real value.
							cmd.Return(perfcnt.NextValue().ToString());
							return;
						case "get":
							// Before any init, get and getraw return without calling cmd.Return.
							if (perfcnt == null) return;
							cmd.Return(perfcnt.NextValue().ToString());
							return;
						case "getraw":
							if (perfcnt == null) return;
							cmd.Return(perfcnt.RawValue.ToString());
							return;
						case "close":
							if (perfcnt != null) perfcnt.Close();
							return;
						case "categories":
							List<string> groups = new List<string>();
							foreach (PerformanceCounterCategory cat in PerformanceCounterCategory.GetCategories()) {
								groups.Add(cat.CategoryName);
							}
							cmd.Return(groups.ToArray());
							return;
						case "counters":
							foreach (PerformanceCounterCategory cat in PerformanceCounterCategory.GetCategories()) {
								// Categories are matched by exact, case-sensitive name; when none
								// matches, no reply is sent.
								if (cat.CategoryName != cmd.GetArgument(1)) continue;
								List<string> counters = new List<string>();
								// Argument 2 selects the instance whose counters are listed.
								foreach (PerformanceCounter pc in cat.GetCounters(cmd.GetArgument(2))) {
									counters.Add(pc.CounterName);
								}
								cmd.Return(counters.ToArray());
								return;
							}
							return;
						case "instances":
							foreach (PerformanceCounterCategory cat in PerformanceCounterCategory.GetCategories()) {
								if (cat.CategoryName != cmd.GetArgument(1)) continue;
								cmd.Return(cat.GetInstanceNames());
								return;
							}
							return;
						case "help":
							cmd.Return("categories",
								"instances [category]",
								"counters [category] [instance]",
								"init [category] [counter] [instance]",
								"get",
								"getraw",
								"close",
								"help"
							);
							return;
					}
					return;
				case "setpriority":
					// The integer is cast straight to ProcessPriorityClass, so the caller sends
					// the enum's numeric value, e.g. 128 for High; a non-numeric argument makes
					// int.Parse throw.
					Process.GetCurrentProcess().PriorityClass = (ProcessPriorityClass)int.Parse(cmd.GetArgument(0));
					return;
				case "usblist":
					cmd.Return(UCIS.Util.ArrayUtil.Convert(
						UCIS.USBLib.Communication.UsbDevice.AllDevices,
						new Converter<UCIS.USBLib.Communication.IUsbDeviceRegistry, string>((dev) => {
							// Vid and Pid print as four uppercase hex digits, e.g. 1234 becomes
							// 04D2.
							return string.Format("vid={0:X4}, pid={1:X4}, mid={2}, mfg={3}, name={4} fullname={5}, path={6}",
								dev.Vid, dev.Pid, dev.InterfaceID, dev.Manufacturer, dev.Name, dev.FullName, dev.SymbolicName);
						})
					));
					break;
				case "help":
					cmd.Return("gccollect",
						"gcmem",
						"echo [txt]",
						"ping",
						"threads",
						"fatalex",
						"perf [help]",
						"setpriority [int]",
						"usblist"
					);
					return;
			}
		}
	}
}
