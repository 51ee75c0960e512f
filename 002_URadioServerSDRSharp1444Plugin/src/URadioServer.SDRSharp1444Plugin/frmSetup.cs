/*
 * Setup dialog that links this computer to a node on the radio hub. Login hashes the password,
 * salts it with the current time and a random number, and requests the account's node list
 * asynchronously. The reply fills the list box. Finish writes the chosen node's ID to
 * URadioServer.cfg, the file Plugin checks at startup, and then offers to restart the application.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace URadioServer.SDRSharp1444Plugin
{
    public partial class frmSetup : Form
    {
        private const string URL_GT_API = "https://www.radiohub.example/api.php";

        /// <summary>
        /// List item for one node. ToString returns Label, so the ListBox shows the label, while
        /// Guid is the value that gets saved.
        /// </summary>
        private struct ReceiverInfo
        {
            public string Guid;
            public string Label;

            public override string ToString()
            {
                return Label;
            }
        }

        public frmSetup()
        {
            InitializeComponent();
        }

        private void btnFinish_Click(object sender, EventArgs e)
        {
            if (lstNodes.SelectedIndex == -1)
            {
                MessageBox.Show(this, "Please select a receiver.");
                return;
            }
            var nodeInfo = (ReceiverInfo)lstNodes.SelectedItem;
            // Overwrites any existing file with a single NodeID line whose value is URL-escaped.
            File.WriteAllLines("URadioServer.cfg", new string[]
            {
                "NodeID=" + Uri.EscapeDataString(nodeInfo.Guid)
            });
            if (MessageBox.Show(this, "Configuration complete. Do you want to restart the application to apply the settings?", "DraleTor configuration", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                Application.Restart();
            }
            Close();
        }

        private void btnLogin_Click(object sender, EventArgs e)
        {
            // Stays disabled until the download completes, which prevents a second concurrent
            // request.
            grpLogin.Enabled = false;
            byte[] hash;
            using (var algorithm = MD5.Create())
            {
                hash = algorithm.ComputeHash(Encoding.UTF8.GetBytes(txtLoginPassword.Text));
            }
            // Lowercase hex of the MD5 digest, two characters per byte.
            var hashString = new char[hash.Length * 2];
            for (int i = 0; i < hash.Length; i++)
                hash[i].ToString("x2").CopyTo(0, hashString, i * 2, 2);
            // The salt is the tick count followed by a non-negative random integer, made
            // non-negative by masking off the sign bit.
            var salt = DateTime.Now.Ticks.ToString();
            var randomBytes = new byte[4];
            using (var generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(randomBytes);
            }
            var rand = BitConverter.ToInt32(randomBytes, 0) & int.MaxValue;
            var u_salt = salt + rand.ToString();
            // The second digest is SHA-1 over the hex MD5, the salt and the username, hex-encoded
            // again; the salt is sent alongside it.
            using (var algorithm = SHA1.Create())
            {
                hash = algorithm.ComputeHash(Encoding.UTF8.GetBytes(new string(hashString) + u_salt + txtLoginUsername.Text));
            }
            hashString = new char[hash.Length * 2];
            for (int i = 0; i < hash.Length; i++)
                hash[i].ToString("x2").CopyTo(0, hashString, i * 2, 2);
            var tosend = URL_GT_API +
                "?C=3110&A=mynodes&login=" + Uri.EscapeDataString(txtLoginUsername.Text) +
                "&password=" + Uri.EscapeDataString(new string(hashString)) +
                "&salt=" + Uri.EscapeDataString(u_salt) +
                "&OS=WINXP";
            var wc = new WebClient();
            wc.DownloadStringCompleted += NodeListDownloadCompleted;
            // The WebClient is passed as user state so the completion handler can dispose of it.
            wc.DownloadStringAsync(new Uri(tosend), wc);
        }

        private void NodeListDownloadCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            WebClient wc = (WebClient)e.UserState;
            // Work is marshalled through Invoke and skipped if the form is disposed or has no
            // handle.
            if (!IsDisposed && IsHandleCreated)
            {
                Invoke((MethodInvoker)(() =>
                {
                    lstNodes.Items.Clear();
                    // A reply beginning with 'O' is read as a node list; any other reply is shown
                    // as error text.
                    string response = e.Error == null ? e.Result : null;
                    if (e.Error != null)
                    {
                        MessageBox.Show(this, "HTTP error: " + e.Error.Message);
                    }
                    else if (response[0] == 'O')
                    {
                        foreach (var line in response.Split('\n'))
                        {
                            if (line == null || line.Length == 0 || line == "O")
                                continue;
                            // Each line is "<guid> <label>", split at the first space only so
                            // labels can contain spaces. Lines without a space are ignored.
                            var vals = line.Split(new char[] { ' ' }, 2);
                            if (vals.Length == 2)
                            {
                                lstNodes.Items.Add(new ReceiverInfo { Guid = vals[0], Label = vals[1] });
                            }
                        }
                        if (lstNodes.Items.Count == 0)
                            MessageBox.Show(this, "No nodes could be found for your account. Please register your receiver on the DraleTor website via the Share your receiver link on the homepage.");
                        else
                            grpReceiver.Enabled = true;
                    }
                    else
                    {
                        // Skips the first two characters of the reply before showing the message.
                        MessageBox.Show(this, "Server error: " + response.Substring(2));
                    }
                    grpLogin.Enabled = true;
                }));
            }
            // Disposed even when the form has already closed.
            wc.Dispose();
        }
    }
}
