// Stand-in for MRG.Controls.UI.LoadingCircle, Martin Gagné's published spinner control (no package
// serves it), with only the members the manager calls. While Active, a timer ticking every
// RotationSpeed milliseconds turns NumberSpoke spokes, drawn with GDI+ from InnerCircleRadius to
// OuterCircleRadius around the control's centre, SpokeThickness wide: the leading spoke in Color and
// the ones behind it fading out. Inactive, it draws nothing. The MacOSX preset is the original's
// (12 spokes, 2 thick, radii 5 and 11).
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MRG.Controls.UI
{
	public class LoadingCircle : Control
	{
		public enum StylePresets
		{
			MacOSX,
			Custom
		}

		private readonly Timer timer = new Timer();
		private bool active;
		private Color color = Color.DarkGray;
		private int innerCircleRadius = 8;
		private int outerCircleRadius = 10;
		private int numberSpoke = 10;
		private int spokeThickness = 4;
		private int leadingSpoke;
		private StylePresets stylePreset = StylePresets.Custom;

		public LoadingCircle()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
			         ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
			timer.Interval = 100;
			timer.Tick += (sender, e) =>
			              {
			              	leadingSpoke = (leadingSpoke + 1) % Math.Max(numberSpoke, 1);
			              	Invalidate();
			              };
		}

		public bool Active
		{
			get { return active; }
			set
			{
				active = value;
				timer.Enabled = value;
				Invalidate();
			}
		}

		public Color Color
		{
			get { return color; }
			set
			{
				color = value;
				Invalidate();
			}
		}

		public int InnerCircleRadius
		{
			get { return innerCircleRadius; }
			set
			{
				innerCircleRadius = value;
				Invalidate();
			}
		}

		public int OuterCircleRadius
		{
			get { return outerCircleRadius; }
			set
			{
				outerCircleRadius = value;
				Invalidate();
			}
		}

		public int NumberSpoke
		{
			get { return numberSpoke; }
			set
			{
				numberSpoke = value;
				leadingSpoke = 0;
				Invalidate();
			}
		}

		public int SpokeThickness
		{
			get { return spokeThickness; }
			set
			{
				spokeThickness = value;
				Invalidate();
			}
		}

		/// <summary>Milliseconds between two steps of the rotation.</summary>
		public int RotationSpeed
		{
			get { return timer.Interval; }
			set
			{
				if (value > 0)
				{
					timer.Interval = value;
				}
			}
		}

		public StylePresets StylePreset
		{
			get { return stylePreset; }
			set
			{
				stylePreset = value;
				if (value == StylePresets.MacOSX)
				{
					numberSpoke = 12;
					spokeThickness = 2;
					innerCircleRadius = 5;
					outerCircleRadius = 11;
				}
				Invalidate();
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (!active || numberSpoke <= 0)
			{
				return;
			}
			e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
			var centre = new PointF(Width / 2f, Height / 2f);
			for (int i = 0; i < numberSpoke; i++)
			{
				// 0 for the leading spoke, numberSpoke - 1 for the one furthest behind it.
				int behind = (leadingSpoke - i + numberSpoke) % numberSpoke;
				int alpha = 255 - behind * 215 / numberSpoke;
				double angle = 2 * Math.PI * i / numberSpoke - Math.PI / 2;
				var cos = (float) Math.Cos(angle);
				var sin = (float) Math.Sin(angle);
				using (var pen = new Pen(Color.FromArgb(alpha, color), spokeThickness))
				{
					pen.StartCap = pen.EndCap = LineCap.Round;
					e.Graphics.DrawLine(pen,
					                    centre.X + innerCircleRadius * cos, centre.Y + innerCircleRadius * sin,
					                    centre.X + outerCircleRadius * cos, centre.Y + outerCircleRadius * sin);
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				timer.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
