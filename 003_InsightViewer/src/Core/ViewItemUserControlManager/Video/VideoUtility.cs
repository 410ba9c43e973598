using System.Drawing;
using System.Windows.Forms;

namespace InsightViewer.Core.ViewItemUserControlManager.Video
{
    /// <summary>
    /// 播放區影像工具
    /// </summary>
    public class VideoUtility
    {
        /// <summary>
        /// 智慧偵測物件資訊
        /// </summary>
        public class VCAProperty
        {
            /// <summary>
            /// Rule Xml
            /// </summary>
            public string RuleXml;

            /// <summary>
            /// Project Xml
            /// </summary>
            public string ProjectXml;

            /// <summary>
            /// 顯示狀態（Short、Full 或 off）
            /// </summary>
            public string DisplayOption; //Short,Full,off
        }

        /// <summary>
        /// Groups the pan, tilt and zoom values as plain floats; nothing in this file checks or
        /// limits their ranges.
        /// </summary>
        public class FisheyePTZ
        {
            public float Pan;

            public float Tilt;

            public float Zoom;
        }

        /// <summary>
        /// 檢視區框線元件
        /// </summary>
        public class BorderPanel : Panel
        {
            /// <summary>
            /// Transparent by default, so the border stays invisible until a caller sets
            /// BorderColor.
            /// </summary>
            Color m_colorBorder = Color.Transparent;
            public BorderPanel()
            {
                // Double buffering and user painting together stop flicker when the border is
                // redrawn over the panel background.
                this.DoubleBuffered = true;
                this.SetStyle(ControlStyles.UserPaint, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // Draws on the client rectangle, so a partial repaint keeps the border at the panel
                // edge. The 4-pixel pen is centred on that edge, so about half of it lies outside
                // the rectangle.
                using var pen = new Pen(m_colorBorder, 4);
                e.Graphics.DrawRectangle(pen, ClientRectangle);
            }

            public Color BorderColor
            {
                get { return m_colorBorder; }
                // Setting the colour does not invalidate the panel, so the new border shows only
                // after the next repaint.
                set { m_colorBorder = value; }
            }
        }

        /// <summary>
        /// 即時影像狀態
        /// </summary>
        public struct TLiveStatusFlags
        {
            /// <summary>
            /// 影像狀態（無）
            /// </summary>
            public bool bLiveStatusNone;

            /// <summary>
            /// 影像狀態（移動）
            /// </summary>
            public bool bLiveStatusMotion;

            /// <summary>
            /// 影像狀態（提醒）
            /// </summary>
            public bool bLiveStatusNotification;

            /// <summary>
            /// 影像狀態（離線）
            /// </summary>
            public bool bLiveStatusOffline;

            /// <summary>
            /// 影像狀態（錄影中）
            /// </summary>
            public bool bLiveStatusRec;

            /// <summary>
            /// 影像狀態（影像推送）
            /// </summary>
            public bool bLiveStatusLiveFeed;

            /// <summary>
            /// 影像狀態（手動看影像）
            /// </summary>
            public bool bLiveStatusClientLive;

            /// <summary>
            /// 影像狀態（資料庫出問題）
            /// </summary>
            public bool bLiveStatusDBFail;

            /// <summary>
            /// 影像狀態（磁碟機已滿）
            /// </summary>
            public bool bLiveStatusDiskFull;
        }
    }
}
