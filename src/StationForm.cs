/*
 * A small Windows Forms dialog that stores a station number and a printer name in per-session
 * registry keys under HKLM. The constructor takes a session ID and an optional icon path from the
 * command line, lists the installed printers, picks the registry base path and fills both fields
 * from the session's "_80" key. On save, btnSave_Click validates the input, then SetSession writes
 * the "_80" key and, only if that worked, the "_128" key. Reads and writes build their key path
 * from the same _regPath and _sessionId fields, so the constructor must set those before any
 * registry access.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace stanowisko
{
    public class StationForm : Form
    {
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StationForm));
            this.stationLabel = new System.Windows.Forms.Label();
            this.printLabel = new System.Windows.Forms.Label();
            this.btnSave = new System.Windows.Forms.Button();
            this.stationTextBox = new System.Windows.Forms.TextBox();
            this.printerComboBox = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // stationLabel
            // 
            this.stationLabel.AutoSize = true;
            this.stationLabel.Font = new System.Drawing.Font("Times New Roman", 10.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.stationLabel.Location = new System.Drawing.Point(58, 28);
            this.stationLabel.Name = "stationLabel";
            this.stationLabel.Size = new System.Drawing.Size(92, 19);
            this.stationLabel.TabIndex = 0;
            this.stationLabel.Text = "Stanowisko:";
            // 
            // printLabel
            // 
            this.printLabel.AutoSize = true;
            this.printLabel.Font = new System.Drawing.Font("Times New Roman", 10.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.printLabel.Location = new System.Drawing.Point(16, 63);
            this.printLabel.Name = "printLabel";
            this.printLabel.Size = new System.Drawing.Size(134, 19);
            this.printLabel.TabIndex = 1;
            this.printLabel.Text = "Wybierz drukarkę:";
            // 
            // btnSave
            // 
            this.btnSave.Location = new System.Drawing.Point(144, 135);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(87, 32);
            this.btnSave.TabIndex = 2;
            this.btnSave.Text = "Zapisz";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // stationTextBox
            // 
            this.stationTextBox.Location = new System.Drawing.Point(168, 27);
            this.stationTextBox.MaxLength = 3;
            this.stationTextBox.Name = "stationTextBox";
            this.stationTextBox.Size = new System.Drawing.Size(63, 22);
            this.stationTextBox.TabIndex = 3;
            // 
            // printerComboBox
            // 
            this.printerComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.printerComboBox.FormattingEnabled = true;
            this.printerComboBox.Location = new System.Drawing.Point(168, 62);
            this.printerComboBox.Name = "printerComboBox";
            this.printerComboBox.Size = new System.Drawing.Size(181, 24);
            this.printerComboBox.TabIndex = 4;
            // 
            // StationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(380, 187);
            this.Controls.Add(this.printerComboBox);
            this.Controls.Add(this.stationTextBox);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.printLabel);
            this.Controls.Add(this.stationLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "StationForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "cairo.Stanowisko 1.0";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        /// <summary>
        /// An empty session ID means reads return "" and the save button stays disabled.
        /// </summary>
        private string _sessionId = "";
        private string _icoPath = "";
        private string _regPath = "";
        private Label stationLabel;
        private Label printLabel;
        private Button btnSave;
        private TextBox stationTextBox;
        private ComboBox printerComboBox;

        public StationForm()
        {
            InitializeComponent();

            // Parse args: { session ID, icon path }
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                _sessionId = args[1];
            }

            if (args.Length > 2)
            {
                _icoPath = args[2];
            }

            // Internal icon wins, unless custom was specified
            if (!string.IsNullOrEmpty(_icoPath) && File.Exists(_icoPath))
            {
                using (FileStream stream = File.OpenRead(_icoPath))
                    Icon = new Icon(stream);
            }

            // Session ID required to save settings, but can still display other form elements
            btnSave.Enabled = !string.IsNullOrEmpty(_sessionId);

            // List local printers
            foreach (String printer in PrinterSettings.InstalledPrinters)
            {
                printerComboBox.Items.Add(printer);
            }

            // HKLM has its own WOW6432Node key on 64-bit.
            if (Environment.Is64BitOperatingSystem && Environment.Is64BitProcess)
            {
                _regPath = @"SOFTWARE\WOW6432Node\CairoSoftData\Putty\Sessions\";
            }
            else
            {
                _regPath = @"SOFTWARE\CairoSoftData\Putty\Sessions\";
            }

            // Retrieve and display current setting
            var stationSetting = GetSessionValue("TerminalType", "80");
            // TerminalType is stored as "fslinux" plus the station number, and Substring(7) drops
            // that seven-character prefix, so "fslinux005" shows as "005". A value of exactly
            // seven characters shows as an empty box.
            if (!string.IsNullOrEmpty(stationSetting) && (stationSetting.Length >= 7))
            {
                stationTextBox.Text = stationSetting.Substring(7);
            }

            var printerSetting = GetSessionValue("Printer", "80");
            if (!string.IsNullOrEmpty(printerSetting))
            {
                // The stored name is matched against the printer names added to the list above.
                printerComboBox.SelectedItem = printerSetting;
            }
        }

        /// <summary>
        /// Returns "" when there is no session ID, when the key is missing or when the value is
        /// absent; otherwise it returns the value's string form. For session "abc" the key read is
        /// _regPath + "abc_80".
        /// </summary>
        private string GetSessionValue(string key, string sizeSuffix)
        {
            string value = "";

            if (string.IsNullOrEmpty(_sessionId))
            {
                return "";
            }

            string keyPath = _regPath + _sessionId + "_" + sizeSuffix;
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(keyPath);
            if (registryKey != null)
            {
                object result = registryKey.GetValue(key);
                if (result != null)
                    value = result.ToString();
                registryKey.Close();
            }

            return value;
        }

        private bool SetSession(string stationId, string sizeSuffix)
        {
            bool result = false;
            string keyPath = _regPath + _sessionId + "_" + sizeSuffix;
            // A null result here means the key does not exist, which is reported separately from
            // access errors. Opening the key writable requires write access to HKLM, so that is done
            // inside the try, where a denied access is reported.
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(keyPath);

            if (rk != null)
            {
                try
                {
                    rk.Close();
                    // Reopening with write access is where missing HKLM rights surface, and the
                    // catch below turns that into a message.
                    rk = Registry.LocalMachine.OpenSubKey(keyPath, true);
                    rk.SetValue("TerminalType", "fslinux" + stationId, RegistryValueKind.String);
                    rk.SetValue("Printer", printerComboBox.SelectedItem, RegistryValueKind.String);
                    rk.Close();
                    result = true;
                }
                catch (Exception ex)
                {
                    // The administrator check only decides whether the message adds a hint about
                    // missing admin rights.
                    bool isAdmin;
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    {
                        WindowsPrincipal principal = new WindowsPrincipal(identity);
                        isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                    }

                    MessageBox.Show(ex.Message + (!isAdmin ? " (brak uprawnień administratora?)" : ""));
                }
                finally
                {
                    // This runs after both a successful and a failed write. A missing key takes
                    // the else branch, which leaves the form open.
                    this.Close();
                }
            }
            else
            {
                // Nothing is written in this case and false is returned, so the caller skips the
                // "_128" key.
                MessageBox.Show("Wystąpił błąd: brak kluczy sesji " + sizeSuffix + " w rejestrze." + Environment.NewLine + "(Skontaktuj się z administratorem systemu)");
            }

            return result;
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            string stationId = stationTextBox.Text.Trim();
            // char.IsNumber also accepts Unicode numeric characters, not only ASCII digits. The
            // box's MaxLength of 3 caps the length.
            if (string.IsNullOrEmpty(stationId) || !stationId.All(char.IsNumber) || printerComboBox.SelectedIndex < 0)
            {
                MessageBox.Show("Nieprawidłowe dane");
                return;
            }

            // Input "5" becomes "005", which is stored as "fslinux005".
            stationId = stationId.PadLeft(3, '0');

            // The "_128" key is written only after the "_80" write succeeded. Both keys get the
            // same station and printer values.
            if (SetSession(stationId, "80"))
            {
                SetSession(stationId, "128");
            }
        }
    }
}
