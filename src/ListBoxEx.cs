using System;
using System.Drawing;
using System.Windows.Forms;

namespace client_tordenex
{
    public class ListBoxEx : ListBox
    {
        private string[] _area_items;
        private string _selected_area;

        public string[] AreaItems
        {
            set { _area_items = value; }
        }

        public string SelectedArea
        {
            get { return _selected_area; }
        }

        public ListBoxEx()
        {
            // Fixed owner drawing makes every row use ItemHeight, which is 30 here, and routes all
            // painting through OnDrawItem.
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = 30;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // AreaItems must be parallel to Items, with the same index order; rows without a
            // matching area entry are left unpainted.
            if (e.Index < 0 || e.Index >= Items.Count || _area_items == null || e.Index >= _area_items.Length)
            {
                return;
            }

            if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
            {
                // SelectedArea changes only when a selected row is painted, so it lags until the
                // next redraw and keeps its old value when nothing is selected.
                _selected_area = _area_items[e.Index];
            }

            Graphics g = e.Graphics;
            if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
            {
                g.FillRectangle(new SolidBrush(Color.FromArgb(114, 178, 42)), e.Bounds);
            }
            else
            {
                g.FillRectangle(new SolidBrush(Color.White), e.Bounds);
            }

            StringFormat stringFormat = new StringFormat();
            stringFormat.LineAlignment = StringAlignment.Center;
            StringFormat stringFormat2 = new StringFormat();
            stringFormat2.LineAlignment = StringAlignment.Center;
            // Far alignment right-aligns the area label in the same bounds, while the item text
            // stays at the left.
            stringFormat2.Alignment = StringAlignment.Far;
            // Draw the current item text based on the current Font
            // and the custom brush settings.
            g.DrawString(Items[e.Index].ToString(), new Font("微软雅黑", 9), new SolidBrush(Color.FromArgb(102, 102, 102)), e.Bounds, stringFormat);
            g.DrawString(_area_items[e.Index], new Font("微软雅黑", 9), new SolidBrush(Color.FromArgb(102, 102, 102)), e.Bounds, stringFormat2);
        }
    }
}
