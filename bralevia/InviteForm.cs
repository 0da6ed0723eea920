/*
 * A dialog that exchanges a pasted access code for authorization on a BackgroundWorker through
 * AuthorizationManager.Get.TryRefreshToken. OK validates the text, starts the worker and switches
 * to the Active state, which locks input and shows a marquee bar. On completion, a null result
 * closes the dialog with OK; otherwise the result text is shown as an error and the form returns
 * to Idle. Closing is refused while the worker runs. If a refresh token is already stored, the box
 * shows a mask, and pressing OK with the mask still there closes without a new exchange.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using bralevia.Core;

namespace bralevia
{
   public class InviteForm : Form
   {
      private enum OpState
      {
         Idle,
         Active
      };

      /// <summary>
      /// Entering exactly this text on OK means keep the stored authorization.
      /// </summary>
      private const string CodeMask = "********";

      /// <summary>
      /// Records whether select-all has already happened for the current visit to the box, so later
      /// clicks place the caret; cleared on Leave.
      /// </summary>
      private bool _focused;
      private OpState _opState;

      private IContainer components;
      private Button btnOK;
      private Button btnCancel;
      private TextBox textInvitationCode;
      private Label label1;
      private ProgressBar pBar;
      private BackgroundWorker bgWorker;

      /// <summary>
      /// Cancel stays enabled in both states.
      /// </summary>
      private void ChangeState(OpState ops)
      {
         _opState = ops;
         btnOK.Enabled = _opState == OpState.Idle;
         textInvitationCode.Enabled = _opState == OpState.Idle;
         pBar.Visible = _opState == OpState.Active;
      }

      public InviteForm()
      {
         InitializeComponent();
      }

      private void btnOK_Click(object sender, EventArgs e)
      {

         if (string.IsNullOrWhiteSpace(textInvitationCode.Text) )
         {
            MessageBox.Show("Please paste the code from the invitation page", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
         }

         if (textInvitationCode.Text.Equals(CodeMask))
         {
            Close();
            return;
         }

         // Guards against a second press, such as Enter through AcceptButton, since RunWorkerAsync
         // throws while the worker is busy.
         if (!bgWorker.IsBusy)
         {
            bgWorker.RunWorkerAsync(textInvitationCode.Text);
            ChangeState(OpState.Active);
         }
      }

      private void btnCancel_Click(object sender, EventArgs e)
      {
         // btnCancel also has DialogResult.Cancel, so the click attempts a close that FormClosing
         // refuses while busy. CancelAsync only sets CancellationPending.
         bgWorker.CancelAsync();
      }


      private void InviteForm_FormClosing(object sender, FormClosingEventArgs e)
      {
         e.Cancel = bgWorker.IsBusy;
      }


      private void bgWorker_DoWork(object sender, DoWorkEventArgs e)
      {
         // Runs off the UI thread. A null result means success; any other value is the message
         // shown on completion.
         e.Result = AuthorizationManager.Get.TryRefreshToken(e.Argument.ToString());
      }


      private void bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
      {
         if (e.Result == null)
         {
            DialogResult = DialogResult.OK;
            Close();
         }
         else
         {
            MessageBox.Show(e.Result.ToString(), "Authentication failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
         }
         // Also runs after a successful Close, leaving the controls re-enabled.
         ChangeState(OpState.Idle);
      }

      private void InviteForm_Load(object sender, EventArgs e)
      {
         if (OAuthUtil.LoadRefreshToken() != null)
         {
            textInvitationCode.Text = CodeMask;
         }
         // Selects all when focus arrives by keyboard rather than by click.
         textInvitationCode.GotFocus += textInvitationCode_GotFocus;
      }

      private void InviteForm_Shown(object sender, EventArgs e)
      {
         Activate();
      }

      private void textInvitationCode_Leave(object sender, EventArgs e)
      {
         _focused = false;
      }


      private void textInvitationCode_MouseUp(object sender, MouseEventArgs e)
      {
         // The first click into the box selects all unless the user already dragged a selection.
         if (!_focused && textInvitationCode.SelectionLength == 0)
         {
            _focused = true;
            textInvitationCode.SelectAll();
         }
      }


      private void textInvitationCode_GotFocus(object sender, EventArgs e)
      {
         // SelectAll if focus gained without mouse event
         if (MouseButtons == MouseButtons.None)
         {
            textInvitationCode.SelectAll();
            _focused = true;
         }
      }

      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      private void InitializeComponent()
      {
         ComponentResourceManager resources = new ComponentResourceManager(typeof(InviteForm));
         btnOK = new Button();
         btnCancel = new Button();
         textInvitationCode = new TextBox();
         label1 = new Label();
         pBar = new ProgressBar();
         bgWorker = new BackgroundWorker();
         SuspendLayout();
         //
         // btnOK
         //
         btnOK.Location = new System.Drawing.Point(467, 63);
         btnOK.Margin = new Padding(4);
         btnOK.Name = "btnOK";
         btnOK.Size = new System.Drawing.Size(100, 28);
         btnOK.TabIndex = 1;
         btnOK.Text = "OK";
         btnOK.UseVisualStyleBackColor = true;
         btnOK.Click += btnOK_Click;
         //
         // btnCancel
         //
         btnCancel.DialogResult = DialogResult.Cancel;
         btnCancel.Location = new System.Drawing.Point(359, 63);
         btnCancel.Margin = new Padding(4);
         btnCancel.Name = "btnCancel";
         btnCancel.Size = new System.Drawing.Size(100, 28);
         btnCancel.TabIndex = 2;
         btnCancel.Text = "Cancel";
         btnCancel.UseVisualStyleBackColor = true;
         btnCancel.Click += btnCancel_Click;
         //
         // textInvitationCode
         //
         textInvitationCode.Location = new System.Drawing.Point(16, 31);
         textInvitationCode.Margin = new Padding(4);
         textInvitationCode.Name = "textInvitationCode";
         textInvitationCode.Size = new System.Drawing.Size(548, 22);
         textInvitationCode.TabIndex = 0;
         textInvitationCode.Leave += new EventHandler(textInvitationCode_Leave);
         textInvitationCode.MouseUp += new MouseEventHandler(textInvitationCode_MouseUp);
         //
         // label1
         //
         label1.AutoSize = true;
         label1.Location = new System.Drawing.Point(16, 11);
         label1.Margin = new Padding(4, 0, 4, 0);
         label1.Name = "label1";
         label1.Size = new System.Drawing.Size(90, 16);
         label1.TabIndex = 3;
         label1.Text = "Access code:";
         //
         // pBar
         //
         pBar.Location = new System.Drawing.Point(16, 63);
         pBar.Margin = new Padding(4);
         pBar.Name = "pBar";
         pBar.Size = new System.Drawing.Size(133, 27);
         pBar.Style = ProgressBarStyle.Marquee;
         pBar.TabIndex = 4;
         pBar.Visible = false;
         //
         // bgWorker
         //
         bgWorker.WorkerReportsProgress = true;
         bgWorker.WorkerSupportsCancellation = true;
         bgWorker.DoWork += new DoWorkEventHandler(bgWorker_DoWork);
         bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgWorker_RunWorkerCompleted);
         //
         // InviteForm
         //
         AcceptButton = btnOK;
         AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
         AutoScaleMode = AutoScaleMode.Font;
         CancelButton = btnCancel;
         ClientSize = new System.Drawing.Size(583, 105);
         Controls.Add(pBar);
         Controls.Add(label1);
         Controls.Add(textInvitationCode);
         Controls.Add(btnCancel);
         Controls.Add(btnOK);
         FormBorderStyle = FormBorderStyle.FixedDialog;
         Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
         Margin = new Padding(4);
         MaximizeBox = false;
         MinimizeBox = false;
         Name = "InviteForm";
         StartPosition = FormStartPosition.CenterScreen;
         Text = "Quarolio Invite";
         FormClosing += new FormClosingEventHandler(InviteForm_FormClosing);
         Load += new EventHandler(this.InviteForm_Load);
         Shown += new System.EventHandler(this.InviteForm_Shown);
         ResumeLayout(false);
         PerformLayout();
      }
   }
}
