namespace ArcUpdater {
    partial class frmDialog {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel pnlMain;
        private System.Windows.Forms.Panel pnlTop;
        private System.Windows.Forms.Panel pnlBottom;
        private System.Windows.Forms.GroupBox gbBottom;
        private System.Windows.Forms.TextBox txtUpdText;
        private System.Windows.Forms.Label lbTxt;
        private System.Windows.Forms.TextBox txtRegular;
        private System.Windows.Forms.Label lbAction;
        private System.Windows.Forms.CheckBox cbTemplates;
        private System.Windows.Forms.CheckBox cbRegular;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.TextBox txtDialog;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmDialog));
            this.pnlMain = new System.Windows.Forms.Panel();
            this.pnlBottom = new System.Windows.Forms.Panel();
            this.gbBottom = new System.Windows.Forms.GroupBox();
            this.txtUpdText = new System.Windows.Forms.TextBox();
            this.lbTxt = new System.Windows.Forms.Label();
            this.txtRegular = new System.Windows.Forms.TextBox();
            this.lbAction = new System.Windows.Forms.Label();
            this.cbTemplates = new System.Windows.Forms.CheckBox();
            this.cbRegular = new System.Windows.Forms.CheckBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.pnlTop = new System.Windows.Forms.Panel();
            this.txtDialog = new System.Windows.Forms.TextBox();
            this.pnlMain.SuspendLayout();
            this.pnlBottom.SuspendLayout();
            this.gbBottom.SuspendLayout();
            this.pnlTop.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlMain
            // 
            this.pnlMain.Controls.Add(this.pnlBottom);
            this.pnlMain.Controls.Add(this.pnlTop);
            resources.ApplyResources(this.pnlMain, "pnlMain");
            this.pnlMain.Name = "pnlMain";
            // 
            // pnlBottom
            // 
            this.pnlBottom.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlBottom.Controls.Add(this.gbBottom);
            resources.ApplyResources(this.pnlBottom, "pnlBottom");
            this.pnlBottom.Name = "pnlBottom";
            // 
            // gbBottom
            // 
            this.gbBottom.Controls.Add(this.txtUpdText);
            this.gbBottom.Controls.Add(this.lbTxt);
            this.gbBottom.Controls.Add(this.txtRegular);
            this.gbBottom.Controls.Add(this.lbAction);
            this.gbBottom.Controls.Add(this.cbTemplates);
            this.gbBottom.Controls.Add(this.cbRegular);
            this.gbBottom.Controls.Add(this.btnOK);
            this.gbBottom.Controls.Add(this.btnCancel);
            resources.ApplyResources(this.gbBottom, "gbBottom");
            this.gbBottom.Name = "gbBottom";
            this.gbBottom.TabStop = false;
            // 
            // txtUpdText
            // 
            this.txtUpdText.BorderStyle = System.Windows.Forms.BorderStyle.None;
            resources.ApplyResources(this.txtUpdText, "txtUpdText");
            this.txtUpdText.Name = "txtUpdText";
            this.txtUpdText.ReadOnly = true;
            // 
            // lbTxt
            // 
            resources.ApplyResources(this.lbTxt, "lbTxt");
            this.lbTxt.Name = "lbTxt";
            // 
            // txtRegular
            // 
            resources.ApplyResources(this.txtRegular, "txtRegular");
            this.txtRegular.Name = "txtRegular";
            this.txtRegular.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtRegular_KeyPress);
            // 
            // lbAction
            // 
            resources.ApplyResources(this.lbAction, "lbAction");
            this.lbAction.Name = "lbAction";
            // 
            // cbTemplates
            // 
            resources.ApplyResources(this.cbTemplates, "cbTemplates");
            this.cbTemplates.Name = "cbTemplates";
            this.cbTemplates.UseVisualStyleBackColor = true;
            this.cbTemplates.CheckedChanged += new System.EventHandler(this.cbTemplates_CheckedChanged);
            // 
            // cbRegular
            // 
            resources.ApplyResources(this.cbRegular, "cbRegular");
            this.cbRegular.Name = "cbRegular";
            this.cbRegular.UseVisualStyleBackColor = true;
            this.cbRegular.CheckedChanged += new System.EventHandler(this.cbRegular_CheckedChanged);
            // 
            // btnOK
            // 
            resources.ApplyResources(this.btnOK, "btnOK");
            this.btnOK.Name = "btnOK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // pnlTop
            // 
            this.pnlTop.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlTop.Controls.Add(this.txtDialog);
            resources.ApplyResources(this.pnlTop, "pnlTop");
            this.pnlTop.Name = "pnlTop";
            // 
            // txtDialog
            // 
            resources.ApplyResources(this.txtDialog, "txtDialog");
            this.txtDialog.Name = "txtDialog";
            this.txtDialog.TabStop = false;
            this.txtDialog.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtDialog_KeyPress);
            // 
            // frmDialog
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pnlMain);
            this.Name = "frmDialog";
            this.Load += new System.EventHandler(this.frmDialog_Load);
            this.Shown += new System.EventHandler(this.frmDialog_Shown);
            this.pnlMain.ResumeLayout(false);
            this.pnlBottom.ResumeLayout(false);
            this.gbBottom.ResumeLayout(false);
            this.gbBottom.PerformLayout();
            this.pnlTop.ResumeLayout(false);
            this.pnlTop.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
