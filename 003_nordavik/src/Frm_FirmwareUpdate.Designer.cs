namespace nordavik
{
    partial class Frm_FirmwareUpdate
    {
        private System.ComponentModel.IContainer components = null;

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
            this.pb_update_progress = new System.Windows.Forms.ProgressBar();
            this.tb_file_address = new System.Windows.Forms.TextBox();
            this.bt_browse = new System.Windows.Forms.Button();
            this.bt_firmware_update = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.txt_version = new System.Windows.Forms.TextBox();
            this.lbl_percent = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // pb_update_progress
            // 
            this.pb_update_progress.Location = new System.Drawing.Point(20, 95);
            this.pb_update_progress.Name = "pb_update_progress";
            this.pb_update_progress.Size = new System.Drawing.Size(400, 30);
            this.pb_update_progress.TabIndex = 0;
            this.pb_update_progress.Visible = false;
            // 
            // tb_file_address
            // 
            this.tb_file_address.Location = new System.Drawing.Point(20, 21);
            this.tb_file_address.Name = "tb_file_address";
            this.tb_file_address.Size = new System.Drawing.Size(299, 20);
            this.tb_file_address.TabIndex = 28;
            this.tb_file_address.TextChanged += new System.EventHandler(this.tb_file_address_TextChanged);
            // 
            // bt_browse
            // 
            this.bt_browse.BackColor = System.Drawing.Color.FromArgb(0, 81, 147);
            this.bt_browse.ForeColor = System.Drawing.Color.White;
            this.bt_browse.Location = new System.Drawing.Point(324, 13);
            this.bt_browse.Margin = new System.Windows.Forms.Padding(2);
            this.bt_browse.Name = "bt_browse";
            this.bt_browse.Size = new System.Drawing.Size(100, 35);
            this.bt_browse.TabIndex = 34;
            this.bt_browse.Text = "browse";
            this.bt_browse.UseVisualStyleBackColor = false;
            this.bt_browse.Click += new System.EventHandler(this.bt_browse_Click);
            // 
            // bt_firmware_update
            // 
            this.bt_firmware_update.BackColor = System.Drawing.Color.FromArgb(0, 81, 147);
            this.bt_firmware_update.ForeColor = System.Drawing.Color.White;
            this.bt_firmware_update.Location = new System.Drawing.Point(20, 138);
            this.bt_firmware_update.Margin = new System.Windows.Forms.Padding(2);
            this.bt_firmware_update.Name = "bt_firmware_update";
            this.bt_firmware_update.Size = new System.Drawing.Size(404, 62);
            this.bt_firmware_update.TabIndex = 35;
            this.bt_firmware_update.Text = "UPDATE";
            this.bt_firmware_update.UseVisualStyleBackColor = false;
            this.bt_firmware_update.Click += new System.EventHandler(this.bt_firmware_update_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(17, 64);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(45, 13);
            this.label1.TabIndex = 36;
            this.label1.Text = "Version:";
            // 
            // txt_version
            // 
            this.txt_version.Enabled = false;
            this.txt_version.Location = new System.Drawing.Point(68, 61);
            this.txt_version.Name = "txt_version";
            this.txt_version.Size = new System.Drawing.Size(251, 20);
            this.txt_version.TabIndex = 37;
            // 
            // lbl_percent
            // 
            this.lbl_percent.AutoSize = true;
            this.lbl_percent.BackColor = System.Drawing.Color.Transparent;
            this.lbl_percent.Location = new System.Drawing.Point(211, 104);
            this.lbl_percent.Name = "lbl_percent";
            this.lbl_percent.Size = new System.Drawing.Size(16, 13);
            this.lbl_percent.TabIndex = 38;
            this.lbl_percent.Text = "...";
            // 
            // Frm_FirmwareUpdate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(434, 211);
            this.Controls.Add(this.lbl_percent);
            this.Controls.Add(this.txt_version);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.bt_firmware_update);
            this.Controls.Add(this.bt_browse);
            this.Controls.Add(this.tb_file_address);
            this.Controls.Add(this.pb_update_progress);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(450, 250);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(450, 250);
            this.Name = "Frm_FirmwareUpdate";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Firmware Update";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Frm_FirmwareUpdate_FormClosing);
            this.Load += new System.EventHandler(this.Frm_FirmwareUpdate_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.ProgressBar pb_update_progress;
        private System.Windows.Forms.TextBox tb_file_address;
        private System.Windows.Forms.Button bt_browse;
        private System.Windows.Forms.Button bt_firmware_update;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txt_version;
        private System.Windows.Forms.Label lbl_percent;
    }
}
