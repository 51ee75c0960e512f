/*
 * Small status panel hosted in SDR#. A label shows the Plugin's status text, and a hidden button,
 * revealed when no configuration exists, opens the setup dialog modally. Status updates may arrive
 * from any thread and are marshalled onto the UI thread.
 */
using System;
using System.Windows.Forms;

namespace URadioServer.SDRSharp1444Plugin
{
    internal class ControlPanel : UserControl
    {
        private Plugin plugin;
        private System.Windows.Forms.Button btnAssociateNode;
        private System.Windows.Forms.Label lblStatus;

        public ControlPanel(Plugin plugin)
        {
            this.plugin = plugin;
            InitializeComponent();
        }

        private void btnAssociateNode_Click(object sender, EventArgs e)
        {
            using (var setup = new frmSetup())
                setup.ShowDialog(ParentForm);
        }

        /// <summary>
        /// Shows the current status as soon as the control gets a window handle.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            OnStatusChanged();
        }

        public void OnStatusChanged()
        {
            // On the owning thread, or before any handle exists (InvokeRequired is then false),
            // the label is set directly.
            if (!InvokeRequired)
            {
                lblStatus.Text = plugin.StatusString;
                return;
            }
            // Otherwise the call re-enters itself through Invoke, and any exception from Invoke,
            // such as the handle being destroyed mid-call, is swallowed.
            if (IsHandleCreated)
            {
                try
                {
                    Invoke(new MethodInvoker(OnStatusChanged));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// This only overwrites the label text, so a later OnStatusChanged replaces "Not
        /// associated" with the plugin status.
        /// </summary>
        public void ShowAssociateButton()
        {
            btnAssociateNode.Visible = true;
            lblStatus.Text = "Not associated";
        }

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Component Designer generated code

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            btnAssociateNode = new System.Windows.Forms.Button();
            lblStatus = new System.Windows.Forms.Label();
            SuspendLayout();

            // btnAssociateNode
            btnAssociateNode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            btnAssociateNode.Location = new System.Drawing.Point(3, 20);
            btnAssociateNode.Name = "btnAssociateNode";
            btnAssociateNode.Size = new System.Drawing.Size(205, 23);
            btnAssociateNode.TabIndex = 1;
            btnAssociateNode.Text = "Associate DraleTor node";
            btnAssociateNode.UseVisualStyleBackColor = true;
            btnAssociateNode.Visible = false;
            btnAssociateNode.Click += new EventHandler(btnAssociateNode_Click);

            // lblStatus
            lblStatus.AutoSize = true;
            lblStatus.Location = new System.Drawing.Point(3, 2);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new System.Drawing.Size(37, 13);
            lblStatus.TabIndex = 2;
            lblStatus.Text = "Status";

            // ControlPanel
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            Controls.Add(lblStatus);
            Controls.Add(btnAssociateNode);
            Name = "ControlPanel";
            Size = new System.Drawing.Size(211, 76);
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion
    }
}
