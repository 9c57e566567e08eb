/*
 * A double-buffered, virtual, owner-drawn details list with one 1500-pixel column and no header.
 * It invokes ManualScroll when the user scrolls up, drags the thumb or rolls the wheel upward. The
 * callback runs before the base control handles the input. Items and drawing must come from
 * elsewhere, since virtual mode and owner draw are on.
 */
using System;
using System.Windows.Forms;

namespace IxriRia.DebugViewer {
    internal sealed class LogList : ListView {
        /// <summary>
        /// Optional callback; while it is null, scrolling does nothing extra.
        /// </summary>
        internal Action ManualScroll;

        internal LogList() {
            DoubleBuffered = true;
            VirtualMode = true;
            View = View.Details;
            HeaderStyle = ColumnHeaderStyle.None;
            FullRowSelect = true;
            HideSelection = false;
            MultiSelect = true;
            BorderStyle = BorderStyle.None;
            Columns.Add("Log", 1500);
            OwnerDraw = true;
        }

        protected override void WndProc(ref Message message) {
            // Only line-up, page-up and thumb-drag commands count as user scrolling, so automatic
            // scrolls do not raise ManualScroll.
            if (message.Msg == 0x115) {
                // The low 16 bits of WParam hold the scroll command, so 0x00050005 & 0xFFFF gives
                // 5, which is ThumbTrack.
                ScrollEventType command = (ScrollEventType)(message.WParam.ToInt64() & 0xFFFF);
                if ((command == ScrollEventType.SmallDecrement || command == ScrollEventType.LargeDecrement
                    || command == ScrollEventType.ThumbPosition || command == ScrollEventType.ThumbTrack) && ManualScroll != null) {
                    ManualScroll();
                }
            }
            base.WndProc(ref message);
        }

        protected override void OnMouseWheel(MouseEventArgs args) {
            // A positive Delta is an upward roll; downward rolls never raise the callback.
            if (args.Delta > 0 && ManualScroll != null) {
                ManualScroll();
            }
            base.OnMouseWheel(args);
        }
    }
}
