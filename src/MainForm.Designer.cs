namespace DropDB_PL
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
            this.lblServer = new System.Windows.Forms.Label();
            this.txtServer = new System.Windows.Forms.TextBox();
            this.lblUser = new System.Windows.Forms.Label();
            this.txtUser = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.btnConnect = new System.Windows.Forms.Button();
            this.dgvDatabases = new System.Windows.Forms.DataGridView();
            this.pnlJobs = new System.Windows.Forms.Panel();
            this.btnBackup = new System.Windows.Forms.Button();
            this.btnDelete = new System.Windows.Forms.Button();
            this.btnDiag = new System.Windows.Forms.Button();
            this.btnFirstFix = new System.Windows.Forms.Button();
            this.btnSecondFix = new System.Windows.Forms.Button();
            this.btnThirdFix = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.dgvDatabases)).BeginInit();
            this.pnlJobs.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblServer
            // 
            this.lblServer.AutoSize = true;
            this.lblServer.Location = new System.Drawing.Point(12, 15);
            this.lblServer.Name = "lblServer";
            this.lblServer.TabIndex = 0;
            this.lblServer.Text = "Serveris:";
            // 
            // txtServer
            // 
            this.txtServer.Location = new System.Drawing.Point(90, 12);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(200, 20);
            this.txtServer.TabIndex = 1;
            // 
            // lblUser
            // 
            this.lblUser.AutoSize = true;
            this.lblUser.Location = new System.Drawing.Point(12, 41);
            this.lblUser.Name = "lblUser";
            this.lblUser.TabIndex = 2;
            this.lblUser.Text = "Lietotājs:";
            // 
            // txtUser
            // 
            this.txtUser.Location = new System.Drawing.Point(90, 38);
            this.txtUser.Name = "txtUser";
            this.txtUser.Size = new System.Drawing.Size(200, 20);
            this.txtUser.TabIndex = 3;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(12, 67);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.TabIndex = 4;
            this.lblPassword.Text = "Parole:";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(90, 64);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(200, 20);
            this.txtPassword.TabIndex = 5;
            // 
            // btnConnect
            // 
            this.btnConnect.Location = new System.Drawing.Point(300, 63);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new System.Drawing.Size(120, 23);
            this.btnConnect.TabIndex = 6;
            this.btnConnect.Text = "Pieslēgties";
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
            // 
            // dgvDatabases
            // 
            this.dgvDatabases.AllowUserToAddRows = false;
            this.dgvDatabases.AllowUserToDeleteRows = false;
            this.dgvDatabases.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dgvDatabases.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dgvDatabases.Location = new System.Drawing.Point(12, 95);
            this.dgvDatabases.Name = "dgvDatabases";
            this.dgvDatabases.ReadOnly = true;
            this.dgvDatabases.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvDatabases.Size = new System.Drawing.Size(400, 293);
            this.dgvDatabases.TabIndex = 7;
            // 
            // pnlJobs
            // 
            this.pnlJobs.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlJobs.Controls.Add(this.btnBackup);
            this.pnlJobs.Controls.Add(this.btnDelete);
            this.pnlJobs.Controls.Add(this.btnDiag);
            this.pnlJobs.Controls.Add(this.btnFirstFix);
            this.pnlJobs.Controls.Add(this.btnSecondFix);
            this.pnlJobs.Controls.Add(this.btnThirdFix);
            this.pnlJobs.Enabled = false;
            this.pnlJobs.Location = new System.Drawing.Point(420, 95);
            this.pnlJobs.Name = "pnlJobs";
            this.pnlJobs.Size = new System.Drawing.Size(170, 293);
            this.pnlJobs.TabIndex = 8;
            // 
            // btnBackup
            // 
            this.btnBackup.Location = new System.Drawing.Point(0, 0);
            this.btnBackup.Name = "btnBackup";
            this.btnBackup.Size = new System.Drawing.Size(170, 25);
            this.btnBackup.TabIndex = 0;
            this.btnBackup.Text = "Rezerves kopija";
            this.btnBackup.UseVisualStyleBackColor = true;
            this.btnBackup.Click += new System.EventHandler(this.btnBackup_Click);
            // 
            // btnDelete
            // 
            this.btnDelete.Location = new System.Drawing.Point(0, 30);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new System.Drawing.Size(170, 25);
            this.btnDelete.TabIndex = 1;
            this.btnDelete.Text = "Dzēst datu bāzes";
            this.btnDelete.UseVisualStyleBackColor = true;
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
            // 
            // btnDiag
            // 
            this.btnDiag.Location = new System.Drawing.Point(0, 60);
            this.btnDiag.Name = "btnDiag";
            this.btnDiag.Size = new System.Drawing.Size(170, 25);
            this.btnDiag.TabIndex = 2;
            this.btnDiag.Text = "Noliktavas diagnostika";
            this.btnDiag.UseVisualStyleBackColor = true;
            this.btnDiag.Click += new System.EventHandler(this.btnDiag_Click);
            // 
            // btnFirstFix
            // 
            this.btnFirstFix.Location = new System.Drawing.Point(0, 90);
            this.btnFirstFix.Name = "btnFirstFix";
            this.btnFirstFix.Size = new System.Drawing.Size(170, 25);
            this.btnFirstFix.TabIndex = 3;
            this.btnFirstFix.Text = "KPK labošana 1";
            this.btnFirstFix.UseVisualStyleBackColor = true;
            this.btnFirstFix.Click += new System.EventHandler(this.btnFirstFix_Click);
            // 
            // btnSecondFix
            // 
            this.btnSecondFix.Location = new System.Drawing.Point(0, 120);
            this.btnSecondFix.Name = "btnSecondFix";
            this.btnSecondFix.Size = new System.Drawing.Size(170, 25);
            this.btnSecondFix.TabIndex = 4;
            this.btnSecondFix.Text = "KPK labošana 2";
            this.btnSecondFix.UseVisualStyleBackColor = true;
            this.btnSecondFix.Click += new System.EventHandler(this.btnSecondFix_Click);
            // 
            // btnThirdFix
            // 
            this.btnThirdFix.Location = new System.Drawing.Point(0, 150);
            this.btnThirdFix.Name = "btnThirdFix";
            this.btnThirdFix.Size = new System.Drawing.Size(170, 25);
            this.btnThirdFix.TabIndex = 5;
            this.btnThirdFix.Text = "KPK labošana 3";
            this.btnThirdFix.UseVisualStyleBackColor = true;
            this.btnThirdFix.Click += new System.EventHandler(this.btnThirdFix_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(602, 400);
            this.Controls.Add(this.pnlJobs);
            this.Controls.Add(this.dgvDatabases);
            this.Controls.Add(this.btnConnect);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.txtUser);
            this.Controls.Add(this.lblUser);
            this.Controls.Add(this.txtServer);
            this.Controls.Add(this.lblServer);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Datu bāzu dzēšana";
            ((System.ComponentModel.ISupportInitialize)(this.dgvDatabases)).EndInit();
            this.pnlJobs.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblServer;
        private System.Windows.Forms.TextBox txtServer;
        private System.Windows.Forms.Label lblUser;
        private System.Windows.Forms.TextBox txtUser;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Button btnConnect;
        private System.Windows.Forms.DataGridView dgvDatabases;
        private System.Windows.Forms.Panel pnlJobs;
        private System.Windows.Forms.Button btnBackup;
        private System.Windows.Forms.Button btnDelete;
        private System.Windows.Forms.Button btnDiag;
        private System.Windows.Forms.Button btnFirstFix;
        private System.Windows.Forms.Button btnSecondFix;
        private System.Windows.Forms.Button btnThirdFix;
    }
}
