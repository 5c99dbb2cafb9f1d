/*
 * Shows a small modal dialog that asks the user to pick a processor family and stores the choice
 * as an integer code, which the caller reads after the dialog closes. Each of the two buttons
 * writes its code into ProcessorType and closes the form. If the form closes without a button
 * press, the code stays 0.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace RecoveryConverterModule
{
    public class DeviceSelector : Form
    {
        private Label label1;
        private Button S905W;
        private Button S905X19;

        //S905W - returns 1
        // S905x - returns 2
        int processorType = 0;
        public DeviceSelector()
        {
            InitializeComponent();
        }

        /// <summary>
        /// RecoveryConverter reads this after ShowDialog returns; 0 means no button was pressed,
        /// and that caller treats it as an unsupported processor.
        /// </summary>
        public int ProcessorType
        {
            get { return processorType; }
            set { processorType = value; }
        }

        private void S905W_Click(object sender, EventArgs e)
        {
            // Code 1 makes RecoveryConverter extract the S905w.zip ramdisk archive.
            ProcessorType = 1;
            Close();
        }

        private void S905X19_Click(object sender, EventArgs e)
        {
            // Code 2 covers both S905X and S912, matching the button text and the S905x_S912.zip
            // archive that RecoveryConverter extracts for it.
            ProcessorType = 2;
            Close();
        }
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
            this.label1 = new System.Windows.Forms.Label();
            this.S905W = new System.Windows.Forms.Button();
            this.S905X19 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Dock = System.Windows.Forms.DockStyle.Top;
            this.label1.Location = new System.Drawing.Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(217, 24);
            this.label1.TabIndex = 0;
            this.label1.Text = "Please select your processor type.";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // S905W
            // 
            this.S905W.Location = new System.Drawing.Point(12, 27);
            this.S905W.Name = "S905W";
            this.S905W.Size = new System.Drawing.Size(89, 36);
            this.S905W.TabIndex = 1;
            this.S905W.Text = "S905W";
            this.S905W.UseVisualStyleBackColor = true;
            this.S905W.Click += new System.EventHandler(this.S905W_Click);
            // 
            // S905X19
            // 
            this.S905X19.Location = new System.Drawing.Point(114, 27);
            this.S905X19.Name = "S905X19";
            this.S905X19.Size = new System.Drawing.Size(91, 36);
            this.S905X19.TabIndex = 2;
            this.S905X19.Text = "S905X/S912";
            this.S905X19.UseVisualStyleBackColor = true;
            this.S905X19.Click += new System.EventHandler(this.S905X19_Click);
            // 
            // DeviceSelector
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(217, 67);
            this.ControlBox = false;
            this.Controls.Add(this.S905X19);
            this.Controls.Add(this.S905W);
            this.Controls.Add(this.label1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DeviceSelector";
            this.ShowIcon = false;
            this.Text = "DeviceSelector";
            this.ResumeLayout(false);

        }

        #endregion
    }
}
