/*
 * Owner-drawn list box that paints each row with the item's text on the left and a parallel area
 * string on the right, and reports the area of the selected row. AreaItems should hold one entry
 * per item, matched by index.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace client_tordenex
{
    public class ListBoxEx : ListBox
    {
        /// <summary>
        /// Matched to Items by index, so row i shows _area_items[i].
        /// </summary>
        private string[] _area_items;
        private string _selected_area;

        public string[] AreaItems
        {
            set { _area_items = value; }
        }

        public string SelectedArea
        {
            // When the index is -1 or past the array, this returns the area last painted as
            // selected, which may be stale or null.
            get { return SelectedIndex >= 0 && _area_items != null && SelectedIndex < _area_items.Length ? _area_items[SelectedIndex] : _selected_area; }
        }

        public ListBoxEx()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            // OwnerDrawFixed gives every row this one 30-pixel height.
            ItemHeight = 30;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // Rows with no matching area entry are left unpainted, including while AreaItems is
            // unset.
            if (e.Index < 0 || e.Index >= Items.Count || _area_items == null || e.Index >= _area_items.Length)
            {
                return;
            }

            if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
            {
                // SelectedArea follows the selected row; the last painted one is kept for when
                // nothing is selected.
                _selected_area = _area_items[e.Index];
            }

            Graphics g = e.Graphics;
            if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
            {
                using SolidBrush back = new SolidBrush(Color.FromArgb(114, 178, 42));
                g.FillRectangle(back, e.Bounds);
            }
            else
            {
                g.FillRectangle(Brushes.White, e.Bounds);
            }

            using StringFormat stringFormat = new StringFormat();
            stringFormat.LineAlignment = StringAlignment.Center;
            using StringFormat stringFormat2 = new StringFormat();
            stringFormat2.LineAlignment = StringAlignment.Center;
            stringFormat2.Alignment = StringAlignment.Far;
            // Draw the current item text based on the current Font
            // and the custom brush settings.
            using Font font = new Font("微软雅黑", 9);
            using SolidBrush brush = new SolidBrush(Color.FromArgb(102, 102, 102));
            // Both strings share the row bounds: the first format keeps the default near
            // alignment, the second draws at the far edge.
            g.DrawString(Items[e.Index].ToString(), font, brush, e.Bounds, stringFormat);
            g.DrawString(_area_items[e.Index], font, brush, e.Bounds, stringFormat2);
        }
    }
}
