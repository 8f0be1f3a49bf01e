/*
 * A borderless window with a read-only, scrolling text box, which callers fill through the public
 * textBoxProgressDisplay field, and a button that closes it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace sqlservermigralo
{
    public partial class ProgressDisplay : Form
    {
        private IContainer components = null;
        public ProgressDisplay()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The form has no border or title bar, so this button is the only way to close it that the
        /// form offers.
        /// </summary>
        private void buttonBezar_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        #region Windows Form Designer generated code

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgressDisplay));
            this.textBoxProgressDisplay = new System.Windows.Forms.TextBox();
            this.buttonBezar = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // textBoxProgressDisplay
            //
            this.textBoxProgressDisplay.Location = new System.Drawing.Point(3, 3);
            this.textBoxProgressDisplay.Margin = new System.Windows.Forms.Padding(0);
            this.textBoxProgressDisplay.Multiline = true;
            this.textBoxProgressDisplay.Name = "textBoxProgressDisplay";
            this.textBoxProgressDisplay.ReadOnly = true;
            this.textBoxProgressDisplay.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxProgressDisplay.Size = new System.Drawing.Size(684, 340);
            this.textBoxProgressDisplay.TabIndex = 0;
            //
            // buttonBezar
            //
            this.buttonBezar.Location = new System.Drawing.Point(609, 349);
            this.buttonBezar.Name = "buttonBezar";
            this.buttonBezar.Size = new System.Drawing.Size(75, 23);
            this.buttonBezar.TabIndex = 1;
            this.buttonBezar.Text = "Bezár";
            this.buttonBezar.UseVisualStyleBackColor = true;
            this.buttonBezar.Click += new System.EventHandler(this.buttonBezar_Click);
            //
            // ProgressDisplay
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlLight;
            this.ClientSize = new System.Drawing.Size(690, 377);
            this.Controls.Add(this.buttonBezar);
            this.Controls.Add(this.textBoxProgressDisplay);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ProgressDisplay";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Folyamatjelző";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public TextBox textBoxProgressDisplay;
        public Button buttonBezar;

        #endregion
    }
}
