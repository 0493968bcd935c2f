// Missing halves of part 011's partial classes: the characteristic tree node's tool tip and check state,
// the grid's header drag selection.
using System.Collections.Generic;
using System.Linq;

namespace welsaLix.Emulator
{
    internal abstract partial class TVBase
    {
        /// <summary>Tool tip: the description, else the name.</summary>
        protected internal virtual string GetToolTip()
        {
            var desc = Description;
            return string.IsNullOrEmpty(desc) ? Node.Name : desc;
        }

        /// <summary>Check box state: checked, unchecked, or null for a folder holding some checked values.</summary>
        public bool? CheckState
        {
            get
            {
                if (IsChecked)
                    return true;
                if (this is TVChildren folder && TreeData.HasCheckedReference(folder))
                    return null;
                return false;
            }
        }
    }

    internal sealed partial class ExDataGrid
    {
        /// <summary>Selecting header cells by dragging: every cell between the anchor and the current one is selected.</summary>
        private sealed partial class DragState
        {
            public void Reset()
            {
                Type = HeaderType.None;
                anchorItem = currentItem = null;
                items = null;
            }

            public void Begin(HeaderType type, ITextItem anchor, IEnumerable<ITextItem> headerItems)
            {
                Type = type;
                anchorItem = currentItem = anchor;
                items = headerItems.ToList();
            }

            public void Extend(ITextItem item)
            {
                if (Type == HeaderType.None || item == currentItem)
                    return;
                var list = (List<ITextItem>)items;
                int a = list.IndexOf(anchorItem), c = list.IndexOf(item);
                if (a < 0 || c < 0)
                    return;
                currentItem = item;
                int lo = System.Math.Min(a, c), hi = System.Math.Max(a, c);
                for (int i = 0; i < list.Count; i++)
                    list[i].IsSelected = i >= lo && i <= hi;
            }
        }
    }
}
