using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace Melnozo.Win.Core.Controls
{
    /// <summary>
    /// A ListView that offers its single selection as one item and can keep its selection when
    /// the blank area of the list is clicked.
    /// </summary>
    public class ListViewEx : ListView
    {
        /// <summary>
        /// The selection held when the blank area was pressed; null when the last press hit an
        /// item or IgnoreBlankAreaClicks is off.
        /// </summary>
        private IList<ListViewItem> blankAreaSelection;

        /// <summary>
        /// When true, a click on the blank area of the list keeps the current selection instead
        /// of clearing it.
        /// </summary>
        [DefaultValue(false)]
        public bool IgnoreBlankAreaClicks { get; set; }

        /// <summary>
        /// The first selected item, or null. Setting an item selects it alone; null clears the
        /// selection.
        /// </summary>
        [Browsable(false)]
        public ListViewItem SelectedItem
        {
            get { return this.SelectedItems.Count > 0 ? this.SelectedItems[0] : null; }
            set
            {
                this.SelectedItems.Clear();
                if (value != null)
                {
                    value.Selected = true;
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // The list raises MouseDown before it clears the selection for a press on the blank
            // area, so the selection is still there to be kept.
            this.blankAreaSelection = this.IgnoreBlankAreaClicks && this.GetItemAt(e.X, e.Y) == null
                ? this.SelectedItems.Cast<ListViewItem>().ToList()
                : null;
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Windows raises Click before MouseUp, so the selection is back for the click handlers.
        /// </summary>
        protected override void OnClick(System.EventArgs e)
        {
            this.RestoreBlankAreaSelection();
            base.OnClick(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            this.RestoreBlankAreaSelection();
            base.OnMouseUp(e);
        }

        private void RestoreBlankAreaSelection()
        {
            if (this.blankAreaSelection != null && this.SelectedItems.Count == 0)
            {
                foreach (ListViewItem item in this.blankAreaSelection.Where(t => t.ListView == this))
                {
                    item.Selected = true;
                }
            }

            this.blankAreaSelection = null;
        }
    }
}
