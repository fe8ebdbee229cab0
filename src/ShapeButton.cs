/*
 * Implements an image button on top of Label that swaps between a normal, hover and pressed image
 * as the mouse enters, presses, releases and leaves. It can also act as a toggle that reports its
 * new state through PushAction. The window Region is cut to a circle or to the opaque pixels of
 * ShapeImage or Image, which clips painting and mouse input outside that shape. The Image,
 * ShapeImage and Effect setters rebuild the region. Between BeginInit and EndInit, ShapeImage and
 * Effect defer that rebuild to EndInit.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.ComponentModel;

namespace DigitalWM
{
    public class ShapeButton : Label, ISupportInitialize
    {
        /// <summary>
        /// Toggle state, flipped on mouse-up only when ToggleButton is true.
        /// </summary>
        bool bPushed = false;
        bool isInit = false;
        bool isBuildRgn = false;
        Container components;
        bool isToggle = false;
        bool autoSizeByImage = true;
        ShapeEffect effect = ShapeEffect.Custom;
        /// <summary>
        /// Holds the normal image apart from base.Image, because the mouse handlers swap base.Image
        /// for the hover or pressed image and restore it from this field.
        /// </summary>
        Image image;
        Image shapeImage;
        Image mouseEnterImage;
        Image mouseDownImage;
        public event PushActionEventHandler PushAction;
        /// <summary>
        /// Hides Control.Click. OnMouseUp raises it on every mouse-up with a null argument.
        /// </summary>
        public new event EventHandler Click;

        public ShapeButton()
        {
            InitializeComponent();
            // Turns on double-buffered user painting and applies it at once through UpdateStyles.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();

            TextAlign = ContentAlignment.MiddleCenter;
        }

        #region 重载属性

        [DefaultValue(ContentAlignment.MiddleCenter)]
        public override ContentAlignment TextAlign
        {
            get { return base.TextAlign; }
            set { base.TextAlign = value; }
        }

        [Browsable(false)]
        [DefaultValue(false)]
        public override bool AutoSize
        {
            get { return base.AutoSize; }
            // Any assigned value is ignored and AutoSize stays false, so Label never sizes itself
            // to its text; sizing comes only from AutoSizeByImage.
            set { base.AutoSize = false; }
        }

        #endregion

        #region 自定义属性

        //隐藏设计视图属性浏览器中对应方法
        public override void ResetText()
        {
            // A Reset from the property browser leaves Text empty, the state ShouldSerializeText
            // treats as unset.
            this.Text = string.Empty;
            base.ResetText();
        }
        //隐藏设计视图属性浏览器中对应方法
        public bool ShouldSerializeText()
        {
            // Follows the designer ShouldSerialize pattern, so Text is written out only when it is
            // non-empty.
            return (this.Text != string.Empty);
        }

        [Description("根据Image或ShapeImage图片自动缩放控件的大小。")]
        [DefaultValue(true)]
        public bool AutoSizeByImage
        {
            get { return autoSizeByImage; }
            set { autoSizeByImage = value; }
        }
        [Description("获取或设置是否为乒乓键。")]
        [DefaultValue(false)]
        public bool ToggleButton
        {
            get { return isToggle; }
            set { isToggle = value; }
        }
        [Description(" 获取或设置按键的不规则效果。")]
        [DefaultValue(typeof(ShapeEffect), "Custom")]
        public ShapeEffect Effect
        {
            get { return effect; }
            set
            {
                effect = value;
                // While initializing, the region is left for EndInit to build once.
                if (!isInit)
                {
                    BuildRegion();
                }
                Invalidate();
            }
        }

        [Description("获取或设置显示的图片。")]
        [DefaultValue(null)]
        new public Image Image
        {
            get { return base.Image; }
            set
            {
                // Clearing the image empties both fields but leaves Size and Region as they were.
                if (value == null)
                {
                    image = null;
                    base.Image = null;
                }
                else
                {
                    image = value;
                    base.Image = image;
                    if (autoSizeByImage)
                    {
                        // Size is set before BuildRegion because the mask is scaled to the client
                        // area; a 32x32 image gives a 32x32 control and mask.
                        this.Size = image.Size;
                    }
                    BuildRegion();
                    Invalidate();
                }
            }
        }
        [Description("指定生成形状的图片。")]
        [DefaultValue(null)]
        public Image ShapeImage
        {
            get { return shapeImage; }
            set
            {
                shapeImage = value;
                isBuildRgn = false;
                // During initialization neither Size nor the region changes here; EndInit builds
                // the region later.
                if (!isInit)
                {
                    if (shapeImage != null)
                    {
                        if (autoSizeByImage)
                        {
                            this.Size = shapeImage.Size;
                        }
                    }
                    BuildRegion();
                    Invalidate();
                }
            }
        }
        [Description("鼠标进入时显示的图片。")]
        [DefaultValue(null)]
        public Image MouseEnterImage
        {
            set { mouseEnterImage = value; }
            get { return mouseEnterImage; }
        }

        [Description("鼠标按下时显示的图片。")]
        [DefaultValue(null)]
        public Image MouseDownImage
        {
            set { mouseDownImage = value; }
            get { return mouseDownImage; }
        }

        #endregion

        #region 鼠标事件

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);

            if (mouseEnterImage != null)
            {
                // Without a hover image the current image stays.
                base.Image = mouseEnterImage;
            }
            Invalidate();
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);

            // A pushed toggle keeps showing the pressed image after the pointer leaves; otherwise
            // the normal image returns.
            if (isToggle)
            {
                if (bPushed)
                {
                    if (mouseDownImage != null)
                    {
                        base.Image = mouseDownImage;
                    }

                }
                else
                {
                    if (image != null)
                    {
                        base.Image = image;
                    }

                }
            }
            else
            {
                if (image != null)
                {
                    base.Image = image;
                }
            }
            Invalidate();
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (mouseDownImage != null)
            {
                base.Image = mouseDownImage;
            }
            Invalidate();
        }
        /// <summary>
        /// Raised only for toggle buttons, after bPushed has flipped, so arg.Pushed is the new
        /// state.
        /// </summary>
        protected virtual void OnPushAction(PushActionEventArgs arg)
        {
            if (PushAction != null)
            {
                PushAction(this, arg);
            }
        }

        protected new virtual void OnClick(EventArgs arg)
        {
            if (Click != null)
            {
                Click(this, arg);
            }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Click is raised before the base handler runs and before the toggle flips.
            OnClick(null);

            base.OnMouseUp(e);
            if (isToggle)
            {
                // With all images set: a press shows the pressed image, and the release sets
                // bPushed true, keeps that image and raises PushAction(true). The next release
                // sets it false, shows the hover image and raises PushAction(false).
                bPushed = !bPushed;
                if (bPushed == false)
                {
                    if (mouseEnterImage != null)
                    {
                        base.Image = mouseEnterImage;
                    }
                    else if (image != null)
                    {
                        base.Image = image;
                    }
                }
                OnPushAction(new PushActionEventArgs(bPushed));
            }
            else
            {
                // Non-toggle buttons go back to the hover image, or else the normal image.
                if (mouseEnterImage != null)
                {
                    base.Image = mouseEnterImage;
                }
                else if (image != null)
                {
                    base.Image = image;
                }
            }
            Invalidate();
        }

        #endregion

        #region 有关绘图方法

        //获取背景图片的背景色
        private Color BackgroundImageColor(Image image)
        {
            // The image is copied into a Bitmap to read its top-left pixel, which is taken as the
            // transparent background color.
            using (Bitmap tBitmap = new Bitmap(image))
            {
                return tBitmap.GetPixel(0, 0);
            }
        }
        private GraphicsPath GetAutoRgn(Image img, Color transColor)
        {
            int firstPixel;	//行起始点，即最左边的不透明点
            int lastPixel;	//行结束点，即最右边的不透明点
            // The source is scaled to ClientSize so the mask matches the control's client area.
            Bitmap bmpImage = new Bitmap(img, this.ClientSize);
            GraphicsPath path = new GraphicsPath();
            for (int j = 0; j < bmpImage.Height; j++)
            {
                int i = 0;
                while (i < bmpImage.Width)
                {
                    // Each row splits into runs. Transparent pixels are skipped, then each opaque
                    // run becomes a 1-pixel-high rectangle. For row T T O O T O, width 6, this
                    // gives x=2 width 2 and x=5 width 1. Colors match only if their ARGB values
                    // are equal.
                    while ((i < bmpImage.Width)
                        && (bmpImage.GetPixel(i, j).ToArgb() == transColor.ToArgb()))
                    {
                        ++i;
                    }
                    firstPixel = i;
                    while ((i < bmpImage.Width)
                        && (bmpImage.GetPixel(i, j).ToArgb() != transColor.ToArgb()))
                    {
                        ++i;
                    }
                    // A trailing transparent stretch leaves firstPixel at Width and lastPixel at
                    // Width-1, so no rectangle is added.
                    lastPixel = i - 1;
                    if (firstPixel <= lastPixel)
                    {
                        path.AddRectangle(new Rectangle(firstPixel, j, i - firstPixel, 1));
                    }
                }
            }
            bmpImage.Dispose();
            return path;
        }
        //获取区域图片的区域
        private GraphicsPath GetRgnPath()
        {
            Image image;
            // ShapeImage takes priority over Image. With neither set, the path is null and the
            // region is cleared.
            if (shapeImage == null)
            {
                if (this.image != null)
                {
                    image = this.image;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                image = shapeImage;
            }

            Color transparentColor = BackgroundImageColor(image);
            return GetAutoRgn(image, transparentColor);
        }

        private void BuildRegion()
        {
            // The old region is disposed only after the new one is assigned.
            Region oldRegion = this.Region;
            GraphicsPath gp = new GraphicsPath();

            // Circle clips to the ellipse inside the client rectangle and Custom to the opaque
            // pixels. Rectangle sets no region, so the whole control stays visible.
            switch (effect)
            {
                case ShapeEffect.Circle:
                    gp.AddEllipse(this.ClientRectangle);
                    this.Region = new Region(gp);
                    gp.Dispose();
                    break;
                case ShapeEffect.Custom:
                    gp.Dispose();
                    gp = GetRgnPath();
                    if (gp != null)
                    {
                        this.Region = new Region(gp);
                        gp.Dispose();
                    }
                    else
                    {
                        this.Region = null;
                    }
                    break;
                default:
                    this.Region = null;
                    gp.Dispose();
                    break;
            }
            if (oldRegion != null)
            {
                oldRegion.Dispose();
            }

            // Clearing isInit ends a BeginInit phase, so later Effect and ShapeImage sets rebuild
            // at once.
            isInit = false;
            isBuildRgn = true;
            Invalidate();
        }


        #endregion


        private void InitializeComponent()
        {
            components = new Container();
        }


        #region ISupportInitialize Members

        public void BeginInit()
        {
            isInit = true;
        }

        public void EndInit()
        {
            // Builds the region once from the values set during initialization.
            BuildRegion();
        }
        #endregion
    }

    public enum ShapeEffect { Rectangle, Circle, Custom }
}
