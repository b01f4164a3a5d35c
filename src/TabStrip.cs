/*
 * Draws a tab bar for the owning MainForm and turns left clicks on it into calls back to that
 * form. It keeps no tab list of its own: OnPaint and OnMouseDown both read the owner's Tabs and
 * Current at each call and take their rectangles from the same TabBounds, CloseBounds and
 * PlusBounds, so drawn and clickable areas match.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SmartCentral.Desktop
{
    /// <summary>
    /// Barre d'onglets peinte façon Chrome : un onglet par BrowserTab (titre coupé,
    /// marque de chargement, croix de fermeture), puis le bouton « + ».
    /// </summary>
    internal sealed class TabStrip : Control
    {
        private const int TabMaxWidth = 240;
        private const int PlusWidth = 40;
        private const int CloseSize = 16;
        private static readonly Color BarColor = Color.FromArgb(222, 225, 230);
        private static readonly Color InkColor = Color.FromArgb(60, 64, 67);

        private readonly MainForm _owner;

        public TabStrip(MainForm owner)
        {
            _owner = owner;
            Height = 38;
            BackColor = BarColor;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.Selectable, false); // le focus reste à la page
        }

        // Les onglets rétrécissent pour que tous (jusqu'au plafond) tiennent dans la largeur.
        private int TabWidth
        {
            // Divides the width left after the plus button among the tabs and caps it at 240: at
            // 1000 px with 3 tabs, 960 / 3 = 320 becomes 240, and with 15 tabs it is 64. Max(1, …)
            // keeps the division valid when there are no tabs.
            get { return Math.Min(TabMaxWidth, (Width - PlusWidth) / Math.Max(1, _owner.Tabs.Count)); }
        }

        private Rectangle TabBounds(int index)
        {
            return new Rectangle(index * TabWidth, 6, TabWidth, Height - 6);
        }

        private static Rectangle CloseBounds(Rectangle tab)
        {
            // A 16 px square 8 px from the tab's right edge and centered vertically: for a tab at
            // (0, 6, 240, 32) it is (216, 14, 16, 16).
            return new Rectangle(tab.Right - CloseSize - 8, tab.Top + (tab.Height - CloseSize) / 2, CloseSize, CloseSize);
        }

        private Rectangle PlusBounds
        {
            // Placed just after the last tab with a 6 px margin and 28 px wide; with 3 tabs of 240
            // px it starts at x 726.
            get { return new Rectangle(_owner.Tabs.Count * TabWidth + 6, 8, PlusWidth - 12, Height - 14); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(InkColor, 1.5f))
            {
                for (int i = 0; i < _owner.Tabs.Count; i++)
                {
                    BrowserTab tab = _owner.Tabs[i];
                    Rectangle r = TabBounds(i);
                    if (ReferenceEquals(tab, _owner.Current))
                        g.FillRectangle(Brushes.White, r);
                    else
                        g.DrawLine(Pens.DarkGray, r.Right - 1, r.Top + 8, r.Right - 1, r.Bottom - 8);

                    int left = r.Left + 10;
                    if (tab.Loading) // marque de chargement : un cercle ouvert
                    {
                        g.DrawArc(pen, left, r.Top + (r.Height - 12) / 2, 12, 12, 0, 270);
                        left += 18;
                    }
                    // The title box ends 12 px before the close square; Max(0, …) keeps its width
                    // from going negative on very narrow tabs, and EndEllipsis cuts long titles.
                    var text = new Rectangle(left, r.Top, Math.Max(0, r.Right - CloseSize - 12 - left), r.Height);
                    TextRenderer.DrawText(g, tab.Title, Font, text, InkColor,
                        TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis |
                        TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

                    Rectangle c = CloseBounds(r);
                    // Only the drawn cross is shrunk by 4 px per side; clicks still use the full
                    // 16 px square.
                    c.Inflate(-4, -4);
                    g.DrawLine(pen, c.Left, c.Top, c.Right, c.Bottom);
                    g.DrawLine(pen, c.Right, c.Top, c.Left, c.Bottom);
                }
                Rectangle p = PlusBounds;
                int x = p.Left + p.Width / 2, y = p.Top + p.Height / 2;
                g.DrawLine(pen, x - 6, y, x + 6, y);
                g.DrawLine(pen, x, y - 6, x, y + 6);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            if (PlusBounds.Contains(e.Location)) { _owner.NewTab(); return; }
            for (int i = 0; i < _owner.Tabs.Count; i++)
            {
                Rectangle r = TabBounds(i);
                if (!r.Contains(e.Location)) continue;
                // The close square lies inside the tab, so it is tested first; any other point of
                // the tab selects it.
                if (CloseBounds(r).Contains(e.Location)) _owner.CloseTab(_owner.Tabs[i]);
                else _owner.SelectTab(_owner.Tabs[i]);
                return;
            }
        }
    }
}
