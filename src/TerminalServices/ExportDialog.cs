/*
 * Shows a modal dialog that either runs a background test that sends an error report or saves that
 * report to a file. On load it makes sure the save folder exists and fills the info panel from
 * Settings. OK hides the export and port controls, switches to the test panel and starts a worker
 * thread. The worker reports back through OnTestCompleted, which uses Invoke to run ShowTestResult
 * on the UI thread. Settings is read at load, so if it is null the load handler's catch swallows
 * the failure and the info panel is never filled.
 */
namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    using System;
    using System.Windows.Forms;
    using System.Drawing;

    /// <summary>
    /// Test and Export Dialog Class
    /// </summary>
    internal sealed partial class ExportDialog : System.Windows.Forms.Form
    {
        public ExportDialog()
        {
            InitializeComponent();
            // Invoke takes a Delegate, so ShowTestResult is kept in a typed field that
            // OnTestCompleted can hand to it.
            this.resultCallback = this.ShowTestResult;
        }
        /// <summary>
        /// The caller fills this before showing the form; Dialog_Load, BtnExport_Click and RunTest
        /// all read it.
        /// </summary>
        public ExportSettings Settings;
        /// <summary>
        /// Stays null until OK is first clicked; BtnCancel_Click checks for that before touching
        /// it.
        /// </summary>
        System.Threading.Thread testThread;

        #region Dialog Callbacks

        /// <summary>
        /// OK Button Click 
        /// </summary>
        private void BtnOk_Click(object sender, EventArgs e)
        {
            try
            {
                // Export, OK and the port field are hidden so the user cannot start an export or
                // change the port while the test runs, and Cancel is relabelled as a stop action.
                this.btnExport.Visible = false;
                this.btnOk.Visible = false;
                this.labelIntPort.Visible = this.textBoxIntPort.Visible = false;
                this.btnCancel.Text = DialogTexts.StopText;
                this.ShowTestPanel();

                // ErrorReport.Send runs off the UI thread so the dialog keeps painting and Cancel
                // stays clickable while it blocks.
                this.testThread = new System.Threading.Thread(RunTest);
                this.testThread.Start();
            }
            catch (Exception ex)
            {
                // A failure to start the thread goes down the same result path, so the test panel
                // shows the message and offers Retry.
                OnTestCompleted(null, new TestResultEventArgs(true, ex));
            }
        }

        private void RunTest()
        {
            try
            {
                bool passed = ErrorReport.Send(this.Settings.IsActive);
                OnTestCompleted(null, new TestResultEventArgs(passed, null));
            }
            catch (Exception ex)
            {
                // Any exception from Send travels as e.Error and ends in ShowTestResult's error
                // branch.
                OnTestCompleted(null, new TestResultEventArgs(true, ex));
            }
        }

        private TestResultEventHandler statusCallback;
        private TestResultEventHandler resultCallback;
        /// <summary>
        /// Runs on the worker thread; Invoke blocks it until ShowTestResult has finished on the UI
        /// thread. The empty catch covers Invoke failing, for example when the form was closed
        /// before the test ended.
        /// </summary>
        private void OnTestCompleted(object sender, TestResultEventArgs e)
        {
            try
            {
                this.Invoke(this.resultCallback, new object[] { sender, e });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Chooses its branch only from e.Error. With no error it restores the Cancel caption and
        /// shows the result text. With an error it shows the message and brings OK back as Retry,
        /// so clicking it runs BtnOk_Click again and starts a new thread.
        /// </summary>
        private void ShowTestResult(object sender, TestResultEventArgs e)
        {
            try
            {
                if (e.Error == null)
                {
                    this.btnCancel.Text = DialogTexts.CancelText;
                    this.labelTest.Text = DialogTexts.ResultText;
                }
                else
                {
                    this.labelTest.Text = e.Error.Message;
                    this.btnOk.Visible = true;
                    this.btnOk.Text = DialogTexts.RetryText;
                }
            }
            catch
            { }
        }


        /// <summary>
        /// Form Load Event
        /// </summary>
        private void Dialog_Load(object sender, EventArgs e)
        {
            try
            {
                this.SetInitialDirectory();
                this.ShowInfoPanel();
            }
            catch
            {
                // do nothing
            }
        }

        /// <summary>
        /// Points the save dialog at an existing folder: the user's documents when none is set or
        /// the set one does not exist.
        /// </summary>
        private void SetInitialDirectory()
        {
            // The corrected folder is written back into Settings, so the caller sees it after the
            // dialog closes.
            if (string.IsNullOrEmpty(this.Settings.InitialDirectory) || !System.IO.Directory.Exists(this.Settings.InitialDirectory))
            {
                this.Settings.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
        }

        private void ShowInfoPanel()
        {
            try
            {

                this.panelTest.Visible = false;
                this.panelInfo.Visible = true;

                // Fill makes the panel take all the space between the header and the button panel,
                // overriding its designer location and size.
                this.panelInfo.Dock = DockStyle.Fill;
                this.labelError.Text = this.Settings.ErrorText;
                // ErrorReport.ModuleName is the single argument passed into both format texts.
                this.labelHint.Text = string.Format(DialogTexts.HintFormat, ErrorReport.ModuleName);
                this.labelText.Text = string.Format(DialogTexts.TextFormat, ErrorReport.ModuleName);

            }
            catch
            {
                // do nothing
            }
        }

        private void ShowTestPanel()
        {
            try
            {
                // The reverse of ShowInfoPanel: only one of the two panels is visible at a time.
                this.panelInfo.Visible = false;
                this.panelTest.Visible = true;
                this.panelTest.Dock = DockStyle.Fill;
                this.labelTest.Text = DialogTexts.TestingText;
            }
            catch { }
        }



        #endregion

        #region UI

        /// <summary>
        /// Raised when Ex Button Button is Clicked
        /// </summary>
        private void BtnExport_Click(object sender, EventArgs e)
        {

            try
            {
                // The save dialog is disposed when the try block ends, whether or not the export
                // succeeds.
                using var dlg = new System.Windows.Forms.SaveFileDialog();
                dlg.Title = DialogTexts.SaveDialogTitle;
                dlg.DefaultExt = DialogTexts.DefaultExtension;
                dlg.Filter = DialogTexts.FileFilter;

                // Null or empty values are skipped so the save dialog keeps its own default.
                if (Settings.InitialDirectory != null)
                {
                    if (Settings.InitialDirectory.Length > 0)
                        dlg.InitialDirectory = Settings.InitialDirectory;
                }

                if (Settings.FileName != null)
                    if (Settings.FileName.Length > 0)
                        dlg.FileName = Settings.FileName;

                // Only OK exports; cancelling the save dialog leaves this form open.
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    ErrorReport.Export(Settings.IsActive, dlg.FileName);
                    // If Export throws, Close is skipped and the form stays open behind the
                    // message box.
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(string.Format(DialogTexts.ErrorMessageFormat, ex.Message), string.Format(DialogTexts.ErrorCaptionFormat, ErrorReport.ModuleName), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Raised when Cancel Button is Clicked
        /// </summary>
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            try
            {
                // Null here means no test was ever started, so the form just closes.
                if (this.testThread != null)
                {
                    if (this.testThread.IsAlive)
                        this.testThread.Abort();
                }

                this.Close();
            }
            catch { }
        }


        /// <summary>
        /// Raised when the port text changes
        /// </summary>
        private void TextBoxIntPort_TextChanged(object sender, EventArgs e) => ErrorReport.Port = textBoxIntPort.Text;
/// <summary>
/// Releases the designer components
/// </summary>
protected void ReleaseComponents(bool disposing)
        {
            // Designer components are disposed only on an explicit dispose, not during
            // finalization.
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        #endregion


        #region Designer generated code

        System.ComponentModel.IContainer components;
        System.Windows.Forms.Button btnOk;
        System.Windows.Forms.Button btnCancel;
        System.Windows.Forms.Button btnExport;

        System.Windows.Forms.Panel panelButtons;
        System.Windows.Forms.Panel panelHeader;
        System.Windows.Forms.Label labelTitle;
        System.Windows.Forms.Label labelHint;
        System.Windows.Forms.Label labelText;
        private System.Windows.Forms.Panel panelInfo;
        private System.Windows.Forms.Label labelError;
        private System.Windows.Forms.Panel panelTest;
        private System.Windows.Forms.Label labelTest;
        /// <summary>
        /// Hidden together with its label once a test starts and never shown again in this form.
        /// </summary>
        private System.Windows.Forms.TextBox textBoxIntPort;
        private System.Windows.Forms.Label labelIntPort;

        /// <summary>
        /// InitializeComponent
        /// </summary>
        private void InitializeComponent()
        {
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.btnExport = new Button();

            this.panelButtons = new Panel();

            panelHeader = new Panel();
            labelTitle = new Label();
            labelHint = new Label();
            labelText = new Label();


            panelInfo = new Panel();
            labelError = new Label();

            panelTest = new Panel();
            labelTest = new Label();

            textBoxIntPort = new TextBox();
            labelIntPort = new Label();


            panelButtons.SuspendLayout();
            panelHeader.SuspendLayout();
            panelInfo.SuspendLayout();
            panelTest.SuspendLayout();
            SuspendLayout();
            // 
            // btnOk
            // 
            this.btnOk.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left);
            this.btnOk.Location = new System.Drawing.Point(30, 15);
            this.btnOk.Margin = new Padding(4);
            this.btnOk.Name = TreeNodeTreeEditorTable.newID;
            this.btnOk.Size = new System.Drawing.Size(100, 28);
            this.btnOk.TabIndex = 8;
            this.btnOk.Text = TreeNodeTreeEditorTable.testPath;
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.BtnOk_Click);
            // 
            // btnCancelX
            // 
            this.btnCancel.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(170, 15);
            this.btnCancel.Margin = new Padding(4);
            this.btnCancel.Name = TreeNodeTreeEditorTable.appetiser;
            this.btnCancel.Size = new System.Drawing.Size(100, 28);
            this.btnCancel.TabIndex = 9;
            this.btnCancel.Text = TreeNodeTreeEditorTable.redundancy;
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
            // 
            // btnEx
            // 
            this.btnExport.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.btnExport.Location = new System.Drawing.Point(310, 15);
            this.btnExport.Margin = new Padding(4);
            this.btnExport.Name = TreeNodeTreeEditorTable.clickCell;
            this.btnExport.Size = new System.Drawing.Size(200, 28);
            this.btnExport.TabIndex = 10;
            this.btnExport.Text = TreeNodeTreeEditorTable.associationModel;
            this.btnExport.UseVisualStyleBackColor = true;
            this.btnExport.Click += new System.EventHandler(this.BtnExport_Click);
            // 
            // panel1
            // 
            this.panelButtons.Controls.Add(this.textBoxIntPort);
            this.panelButtons.Controls.Add(this.labelIntPort);
            this.panelButtons.Controls.Add(this.btnOk);
            this.panelButtons.Controls.Add(this.btnCancel);
            this.panelButtons.Controls.Add(this.btnExport);
            this.panelButtons.Dock = DockStyle.Bottom;
            this.panelButtons.Location = new System.Drawing.Point(0, 329);
            this.panelButtons.Margin = new Padding(4);
            this.panelButtons.Name = TreeNodeTreeEditorTable.initiativeSource;
            this.panelButtons.Size = new System.Drawing.Size(549, 52);
            this.panelButtons.TabIndex = 11;
            // 
            // textBoxIntPort
            // 
            this.textBoxIntPort.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.textBoxIntPort.Location = new System.Drawing.Point(282, 15);
            this.textBoxIntPort.Margin = new Padding(4);
            this.textBoxIntPort.Name = TreeNodeTreeEditorTable.merge;
            this.textBoxIntPort.Size = new System.Drawing.Size(18, 22);
            this.textBoxIntPort.TabIndex = 1;
            this.textBoxIntPort.TextChanged += new System.EventHandler(this.TextBoxIntPort_TextChanged);
            // 
            // LabelText
            // 
            this.labelIntPort.Location = new System.Drawing.Point(219, 15);
            this.labelIntPort.Margin = new Padding(4, 0, 4, 0);
            this.labelIntPort.Name = TreeNodeTreeEditorTable.channelConnection;
            this.labelIntPort.Size = new System.Drawing.Size(55, 22);
            this.labelIntPort.TabIndex = 0;
            this.labelIntPort.Text = TreeNodeTreeEditorTable.service;
            this.labelIntPort.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // panel2
            // 
            this.panelHeader.BackColor = SystemColors.Highlight;
            this.panelHeader.Controls.Add(this.labelTitle);
            this.panelHeader.Dock = DockStyle.Top;
            this.panelHeader.ForeColor = SystemColors.HighlightText;
            this.panelHeader.Location = new System.Drawing.Point(0, 0);
            this.panelHeader.Margin = new Padding(4);
            this.panelHeader.Name = TreeNodeTreeEditorTable.transportTrigger;
            this.panelHeader.Size = new System.Drawing.Size(711, 52);
            this.panelHeader.TabIndex = 0;
            // 
            // labelTitle
            // 
            this.labelTitle.Font = new System.Drawing.Font(TreeNodeTreeEditorTable.soapVERSION, 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTitle.Location = new System.Drawing.Point(10, 14);
            this.labelTitle.Margin = new Padding(4, 0, 4, 0);
            this.labelTitle.Name = TreeNodeTreeEditorTable.sandboxProvider;
            this.labelTitle.Size = new System.Drawing.Size(692, 31);
            this.labelTitle.TabIndex = 0;
            this.labelTitle.Text = TreeNodeTreeEditorTable.fetchStrategy;
            // 
            // labelHint
            // 
            this.labelHint.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            this.labelHint.Font = new System.Drawing.Font(TreeNodeTreeEditorTable.soapVERSION, 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelHint.Location = new System.Drawing.Point(25, 25);
            this.labelHint.Margin = new Padding(4, 0, 4, 0);
            this.labelHint.Name = TreeNodeTreeEditorTable.mustBeAuthenticatedSupportsReferencedCredentials;
            this.labelHint.Size = new System.Drawing.Size(673, 44);
            this.labelHint.TabIndex = 1;
            this.labelHint.Text = TreeNodeTreeEditorTable.formatDirectory;
            // 
            // labelText
            // 
            this.labelText.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            this.labelText.Location = new System.Drawing.Point(25, 75);
            this.labelText.Margin = new Padding(4, 0, 4, 0);
            this.labelText.Name = TreeNodeTreeEditorTable.validatesAccountOnConstruction;
            this.labelText.Size = new System.Drawing.Size(673, 110);
            this.labelText.TabIndex = 2;
            this.labelText.Text = TreeNodeTreeEditorTable.online;
            // 
            // panel3
            // 
            this.panelInfo.Controls.Add(this.labelError);
            this.panelInfo.Controls.Add(this.labelText);
            this.panelInfo.Controls.Add(this.labelHint);
            this.panelInfo.Location = new System.Drawing.Point(12, 60);
            this.panelInfo.Margin = new Padding(4);
            this.panelInfo.Name = TreeNodeTreeEditorTable.controlsAndService;
            this.panelInfo.Size = new System.Drawing.Size(673, 236);
            this.panelInfo.TabIndex = 12;
            // 
            // LabelError
            // 
            this.labelError.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            this.labelError.Font = new System.Drawing.Font(TreeNodeTreeEditorTable.soapVERSION, 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelError.ForeColor = Color.Red;
            this.labelError.Location = new System.Drawing.Point(25, 185);
            this.labelError.Margin = new Padding(4, 0, 4, 0);
            this.labelError.Name = TreeNodeTreeEditorTable.stdCompliance;
            this.labelError.Size = new System.Drawing.Size(673, 51);
            this.labelError.TabIndex = 3;
            this.labelError.Text = TreeNodeTreeEditorTable.upToEighteenHeaders;
            // 
            // panel4
            // 
            this.panelTest.Controls.Add(this.labelTest);
            this.panelTest.Location = new System.Drawing.Point(0, 53);
            this.panelTest.Margin = new Padding(4);
            this.panelTest.Name = TreeNodeTreeEditorTable.namespaceFormat;
            this.panelTest.Size = new System.Drawing.Size(672, 236);
            this.panelTest.TabIndex = 13;
            // 
            // LabelTest
            // 
            this.labelTest.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            this.labelTest.AutoSize = true;
            this.labelTest.Font = new System.Drawing.Font(TreeNodeTreeEditorTable.soapVERSION, 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTest.Location = new System.Drawing.Point(25, 98);
            this.labelTest.Margin = new Padding(4, 0, 4, 0);
            this.labelTest.Name = TreeNodeTreeEditorTable.onCertificateValidating;
            this.labelTest.Size = new System.Drawing.Size(629, 31);
            this.labelTest.TabIndex = 0;
            this.labelTest.Text = TreeNodeTreeEditorTable.csRequestServiceDocument;
            // 
            // AboutDialogue
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.Window;
            CancelButton = this.btnCancel;
            ClientSize = new System.Drawing.Size(711, 381);
            ControlBox = false;
            this.Controls.Add(panelInfo);
            this.Controls.Add(panelTest);
            this.Controls.Add(panelHeader);
            this.Controls.Add(panelButtons);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Margin = new Padding(4);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = TreeNodeTreeEditorTable.convenience;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = TreeNodeTreeEditorTable.convenience;

            this.Load += new System.EventHandler(this.Dialog_Load);

            panelButtons.ResumeLayout(false);
            panelButtons.PerformLayout();

            panelHeader.ResumeLayout(false);
            panelInfo.ResumeLayout(false);
            panelTest.ResumeLayout(false);
            panelTest.PerformLayout();
            ResumeLayout(false);


        }


        #endregion
    }
}
