/*
 * Draws a spinning wireframe octahedron in a small transparent Windows Forms control. A timer
 * advances three rotation angles and invalidates the control. Each paint rotates six axis-aligned
 * corners about X, then Y, then Z, projects them with a simple perspective divide, and draws
 * twelve edges and six dots. The timer lives as long as the control and is stopped when the
 * control is disposed. Program.Main, the installer's entry point, runs the setup wizard.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Peldavex.Installer
{
    public static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new SetupWizardForm());
        }
    }

    // ==========================================
    // CUSTOM RENDERING: 3D ROTATING CYBER-SHIELD
    // ==========================================
    public class CyberShieldCanvas : Control
    {
        private Timer timer;
        /// <summary>
        /// Radians, growing without bound. At 35 ms a tick (about 28.6 ticks a second), Y gains
        /// about 1.29 rad/s, one full turn every 4.9 seconds.
        /// </summary>
        private float angleX = 0f, angleY = 0f, angleZ = 0f;

        public CyberShieldCanvas()
        {
            // SupportsTransparentBackColor must be set before BackColor is assigned Transparent,
            // or that assignment throws.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.DoubleBuffered = true;
            this.Size = new Size(80, 75);
            this.BackColor = Color.Transparent;

            timer = new Timer();
            timer.Interval = 35;
            timer.Tick += (s, e) =>
            {
                angleX += 0.035f;
                angleY += 0.045f;
                angleZ += 0.025f;
                // Only queues a repaint; OnPaint reads the new angles.
                this.Invalidate();
            };
            timer.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            
            float cx = this.Width / 2f;
            float cy = this.Height / 2f;
            float size = 26f; 
            
            // One corner at plus and minus size on each axis gives an octahedron.
            float[][] vertices = new float[][] {
                new float[] { 0, -size, 0 }, new float[] { 0, size, 0 },      
                new float[] { -size, 0, 0 }, new float[] { size, 0, 0 },      
                new float[] { 0, 0, -size }, new float[] { 0, 0, size }      
            };

            PointF[] projected = new PointF[6];
            for (int v = 0; v < 6; v++)
            {
                float x = vertices[v][0], y = vertices[v][1], z = vertices[v][2];
                
                float y1 = y * (float)Math.Cos(angleX) - z * (float)Math.Sin(angleX);
                float z1 = y * (float)Math.Sin(angleX) + z * (float)Math.Cos(angleX);

                float x2 = x * (float)Math.Cos(angleY) + z1 * (float)Math.Sin(angleY);
                float z2 = -x * (float)Math.Sin(angleY) + z1 * (float)Math.Cos(angleY);

                // Uses y1 because the Y rotation leaves y unchanged.
                float x3 = x2 * (float)Math.Cos(angleZ) - y1 * (float)Math.Sin(angleZ);
                float y3 = x2 * (float)Math.Sin(angleZ) + y1 * (float)Math.Cos(angleZ);

                float distance = 110;
                // z2 lies within ±26, so the scale runs from 110/176 ≈ 0.63 to 110/124 ≈ 0.89. For
                // example, z2 = 0 gives 0.73, and no corner lands more than about 23 px from the
                // center.
                float depthScale = distance / (distance + z2 + 40);
                projected[v] = new PointF(cx + x3 * depthScale, cy + y3 * depthScale);
            }

            // Indices into projected: both poles (0, 1) join the four equator corners, then
            // 2-4-3-5 closes the equator.
            int[][] edges = new int[][] {
                new int[] { 0, 2 }, new int[] { 0, 3 }, new int[] { 0, 4 }, new int[] { 0, 5 },
                new int[] { 1, 2 }, new int[] { 1, 3 }, new int[] { 1, 4 }, new int[] { 1, 5 },
                new int[] { 2, 4 }, new int[] { 4, 3 }, new int[] { 3, 5 }, new int[] { 5, 2 }
            };

            using (Pen neonLine = new Pen(Color.FromArgb(200, 0, 240, 255), 1.5f))
            using (Pen edgeGlow = new Pen(Color.FromArgb(70, 0, 245, 155), 3.5f))
            {
                foreach (int[] edge in edges)
                {
                    // The wide translucent glow goes first so the thin line is drawn on top.
                    g.DrawLine(edgeGlow, projected[edge[0]], projected[edge[1]]);
                    g.DrawLine(neonLine, projected[edge[0]], projected[edge[1]]);
                }
            }

            using (SolidBrush vertexBrush = new SolidBrush(Color.FromArgb(255, 0, 245, 155)))
            {
                for (int v = 0; v < 6; v++)
                {
                    // Subtracting half the 5 px size centers the dot on the corner.
                    g.FillEllipse(vertexBrush, projected[v].X - 2.5f, projected[v].Y - 2.5f, 5f, 5f);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Stopping the timer keeps ticks from invalidating a disposed control.
            if (disposing && timer != null)
            {
                timer.Stop();
                timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
