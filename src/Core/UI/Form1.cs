using System;
using System.Resources;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
namespace MyDownloader.Core.UI
{
	/// <summary>
	/// Borderless, topmost, screen-centered window showing an image with two text lines. The public
	/// methods ending in Del use Invoke so that other threads can drive it on the UI thread.
	/// </summary>
	public class Form1 : Form
	{
		/// <summary>
		/// Set by RequestHide and cleared by ShowM and ShowForm. The timer polls this flag instead
		/// of the form hiding itself directly.
		/// </summary>
		private bool hideRequested;

		/// <summary>
		/// Static, so every instance shares it. While true, Show is skipped and any visibility
		/// change is forced back to hidden.
		/// </summary>
		public static bool hidden;

		private IContainer components;

		private PictureBox pictureBox1;

		private TransparentLabel mainLabel;

		private TransparentLabel smallLabel;

		/// <summary>
		/// Captured at construction, so the 500 ms check measures time since the form was created,
		/// not since the hide request.
		/// </summary>
		private DateTime startTime = DateTime.Now;

		/// <summary>
		/// This is a Windows Forms timer, so Tick and the Hide call it makes run on the UI thread.
		/// </summary>
		private Timer hideTimer = new Timer();

		public Form1()
		{
			this.InitializeComponent();
		}

		private void Form1_Load(object sender, EventArgs e)
		{
			this.hideTimer.Enabled = true;
			this.hideTimer.Interval = 500;
			this.hideTimer.Tick += this.HideTimer_Tick;
		}

		private void HideTimer_Tick(object sender, EventArgs e)
		{
			// Example: a hide requested 200 ms after creation waits for the first tick past 500
			// ms. A request made later hides on the next tick, at most about 500 ms away.
			if (this.hideRequested)
			{
				TimeSpan timeSpan = DateTime.Now - this.startTime;
				if (timeSpan.TotalMilliseconds > 500.0)
				{
					this.Hide();
				}
			}
		}

		public void ForceHidden(bool val)
		{
			// Only sets the flag. A form that is already visible stays shown until its visibility
			// next changes, when OnVisibleChanged reverts it.
			Form1.hidden = val;
		}

		public void CloseDel()
		{
			try
			{
				this.Invoke(new MethodInvoker(this.CloseForm));
			}
			catch (Exception ex)
			{
				UseIE.Log(ex.ToString());
			}
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			if (Form1.hidden)
			{
				this.Visible = false;
			}
		}

		public void ShowDel()
		{
			try
			{
				this.Invoke(new MethodInvoker(this.ShowForm));
			}
			catch (Exception ex)
			{
				UseIE.Log(ex.ToString());
			}
		}

		public void ShowM()
		{
			try
			{
				this.hideRequested = false;
				if (!Form1.hidden)
				{
					base.Show();
				}
			}
			catch (Exception ex)
			{
				UseIE.Log(ex.ToString());
			}
		}

		/// <summary>
		/// Invoke blocks until the delegate has run on the UI thread, so the captured local holds
		/// the current value. If Invoke fails, false is returned.
		/// </summary>
		public bool VisibleDel()
		{
			bool visible = false;
			try
			{
				this.Invoke(new MethodInvoker(delegate
				{
					visible = this.Visible;
				}));
			}
			catch (Exception ex)
			{
				UseIE.Log(ex.ToString());
			}
			return visible;
		}

		public void HideDel()
		{
			try
			{
				// Hiding is deferred: this only sets the flag, and HideTimer_Tick performs the
				// actual Hide.
				this.Invoke(new MethodInvoker(this.RequestHide));
			}
			catch (Exception ex)
			{
				UseIE.Log(ex.ToString());
			}
		}

		public void SetMainText(string text)
		{
			Graphics graphics = null;
			try
			{
				this.mainLabel.Text = text;
				graphics = Graphics.FromHwnd(this.Handle);
				SizeF sizeF = graphics.MeasureString(text, this.mainLabel.Font);
				// Truncation runs only when the measured text is taller or wider than the label.
				if (((sizeF.Height <= (float)this.mainLabel.Height && sizeF.Width <= (float)this.mainLabel.Width) ? false : true))
				{
					// Drops one character at a time until the width fits. If the text reaches one
					// character without fitting, the label keeps the full text.
					while (sizeF.Width > (float)this.mainLabel.Width)
					{
						if (text.Length < 2)
						{
							return;
						}
						text = text.Substring(0, text.Length - 1);
						sizeF = graphics.MeasureString(text, this.mainLabel.Font);
					}
					// Example: if "Downloading f" (13 characters) fits, it becomes "Downloadin..."
					// and replaces the label text. A height-only overflow also reaches this step.
					if (text.Length > 3)
					{
						text = text.Substring(0, text.Length - 3) + "...";
						this.mainLabel.Text = text;
						return;
					}
				}
			}
			catch (Exception ex)
			{
				UseIE.Log(ex.ToString());
			}
			finally
			{
				if (graphics != null)
				{
					graphics.Dispose();
				}
			}
		}

		public void SetMainTextDel(string text)
		{
			try
			{
				this.Invoke(new MethodInvoker(delegate
				{
					this.SetMainText(text);
				}));
			}
			catch (Exception ex)
			{
				UseIE.Log(ex.ToString());
			}
		}

		public void SetSmallTextDel(string text)
		{
			try
			{
				this.Invoke(new MethodInvoker(delegate
				{
					this.SetSmallText(text);
				}));
			}
			catch (Exception ex)
			{
				UseIE.Log(ex.ToString());
			}
		}

		public void SetSmallText(string text)
		{
			Graphics graphics = null;
			try
			{
				this.smallLabel.Text = text;
				graphics = Graphics.FromHwnd(this.Handle);
				SizeF sizeF = graphics.MeasureString(text, this.smallLabel.Font);
				if (((sizeF.Height <= (float)this.smallLabel.Height && sizeF.Width <= (float)this.smallLabel.Width) ? false : true))
				{
					// Unlike SetMainText, an overflow in height alone leaves the text unchanged.
					if (sizeF.Width > (float)this.smallLabel.Width)
					{
						while (sizeF.Width > (float)this.smallLabel.Width)
						{
							if (text.Length < 2)
							{
								return;
							}
							text = text.Substring(0, text.Length - 1);
							sizeF = graphics.MeasureString(text, this.smallLabel.Font);
						}
						if (text.Length > 3)
						{
							text = text.Substring(0, text.Length - 3) + "...";
							this.smallLabel.Text = text;
						}
					}
				}
			}
			catch (Exception ex)
			{
				UseIE.Log(ex.ToString());
			}
			finally
			{
				if (graphics != null)
				{
					graphics.Dispose();
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			// hideTimer is not part of components, so it is disposed separately.
			if (disposing)
			{
				this.hideTimer.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(Form1));
			this.pictureBox1 = new PictureBox();
			this.smallLabel = new TransparentLabel();
			this.mainLabel = new TransparentLabel();
			((ISupportInitialize)this.pictureBox1).BeginInit();
			this.SuspendLayout();
			this.pictureBox1.Image = (Image)resources.GetObject("pictureBox1.Image");
			this.pictureBox1.Location = new Point(0, -4);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new Size(642, 109);
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			this.smallLabel.Font = new Font("Arial", 9.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			this.smallLabel.ForeColor = Color.Black;
			this.smallLabel.Location = new Point(387, 75);
			this.smallLabel.Name = "tl2";
			this.smallLabel.Size = new Size(242, 23);
			this.smallLabel.TabIndex = 2;
			this.smallLabel.TabStop = false;
			this.smallLabel.TextAlign = ContentAlignment.MiddleRight;
			this.mainLabel.Font = new Font("Arial", 12.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			this.mainLabel.ForeColor = Color.White;
			this.mainLabel.Location = new Point(387, 55);
			this.mainLabel.Name = "tl1";
			this.mainLabel.Size = new Size(242, 23);
			this.mainLabel.TabIndex = 1;
			this.mainLabel.TabStop = false;
			this.mainLabel.Text = "Loading ...";
			this.mainLabel.TextAlign = ContentAlignment.TopLeft;
			base.AutoScaleDimensions = new SizeF(6f, 13f);
			base.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(641, 100);
			base.Controls.Add(this.smallLabel);
			base.Controls.Add(this.mainLabel);
			base.Controls.Add(this.pictureBox1);
			base.FormBorderStyle = FormBorderStyle.None;
			base.Icon = (Icon)resources.GetObject("$this.Icon");
			base.Name = "VideoDownloaderForm";
			base.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "VideoDownloaderForm";
			base.TopMost = true;
			base.Load += new EventHandler(this.Form1_Load);
			((ISupportInitialize)this.pictureBox1).EndInit();
			this.ResumeLayout(false);
		}

		private void CloseForm()
		{
			this.Close();
		}

		private void ShowForm()
		{
			this.hideRequested = false;
			if (!Form1.hidden)
			{
				base.Show();
			}
		}

		private void RequestHide()
		{
			this.hideRequested = true;
		}
	}
}
