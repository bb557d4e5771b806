using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QualaZo.Common.Utilities.Gui
{
    /// <summary>
    /// ImageRadioButton is similar to ImageButton, but implements RadioButton.
    /// </summary>
    public class ImageRadioButton : RadioButton, IImageStateProvider
    {
        #region Fields

        [CLSCompliant(false)]
        protected ImageState _imageState;
        [CLSCompliant(false)]
        protected Image _normalUncheckedImage;
        [CLSCompliant(false)]
        protected Image _overUncheckedImage;
        [CLSCompliant(false)]
        protected Image _disabledUncheckedImage;
        [CLSCompliant(false)]
        protected Image _pressedUncheckedImage;
        [CLSCompliant(false)]
        protected Image _normalCheckedImage;
        [CLSCompliant(false)]
        protected Image _overCheckedImage;
        [CLSCompliant(false)]
        protected Image _disabledCheckedImage;
        [CLSCompliant(false)]
        protected Image _pressedCheckedImage;
        [CLSCompliant(false)]
        protected bool _clickRegionEnabled;
        [CLSCompliant(false)]
        protected GraphicsPath _pathData;
        /// <summary>
        /// Graphics object used for IsVisible/IsOnStroke method.
        /// </summary>
        [CLSCompliant(false)]
        protected Graphics _graphics;

        #endregion

        #region Events

        /// <summary>
        /// An event that notifies subscribers that the state of the button has changed
        /// </summary>
        [Description("Notifies subscribers that a state change in the button has occurred, typically another ImageControls button")]
        [Category("Echo")]
        public event ImageStateChangedHandler ImageStateChanged;

        #endregion

        #region Properties

        /// <summary>
        /// Current visual state. Only the class and its subclasses can change it, and a request is
        /// applied only when the image for that state exists for the present Checked value.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ImageState ImageState
        {
            get
            {
                return _imageState;
            }
            protected set
            {
                // Setting the same state again returns early, so no repaint and no
                // ImageStateChanged event are raised. This also stops two paired buttons from
                // echoing each other forever.
                if (value == _imageState)
                {
                    return;
                }
                else if (value == ImageState.Normal && NormalImage != null)
                {
                    _imageState = ImageState.Normal;
                }
                else if (value == ImageState.Over && OverImage != null)
                {
                    _imageState = ImageState.Over;
                }
                else if (value == ImageState.Pressed && PressedImage != null)
                {
                    _imageState = ImageState.Pressed;
                }
                else
                {
                    // The state has no image, or is one this setter does not handle, so it is
                    // ignored. The previous state is kept and no event is raised.
                    return;
                }
                OnImageStateChanged();
            }
        }

        /// <summary>
        /// Handles Normal images when Checked property changes.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        private Image NormalImage
        {
            // Resolves to the checked or the unchecked image at the moment it is read. This lets
            // painting follow the Checked value without a separate state.
            get
            {
                if (Checked)
                {
                    return NormalCheckedImage;
                }
                else
                {
                    return NormalUncheckedImage;
                }
            }
        }

        /// <summary>
        /// Handles Over images when Checked property changes.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        private Image OverImage
        {
            get
            {
                if (Checked)
                {
                    return OverCheckedImage;
                }
                else
                {
                    return OverUncheckedImage;
                }
            }
        }

        /// <summary>
        /// Handles Disabled images when Checked property changes.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        private Image DisabledImage
        {
            get
            {
                if (Checked)
                {
                    return DisabledCheckedImage;
                }
                else
                {
                    return DisabledUncheckedImage;
                }
            }
        }

        /// <summary>
        /// Handles Pressed images when Checked property changes.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        private Image PressedImage
        {
            get
            {
                if (Checked)
                {
                    return PressedCheckedImage;
                }
                else
                {
                    return PressedUncheckedImage;
                }
            }
        }

        /// <summary>
        /// Gets or sets the image used when the button state
        /// is Normal and the button is Unchecked.
        /// </summary>
        [Description("Image displayed when the button is enabled and the mouse is not over or pressing the button.")]
        [Category("Appearance")]
        [DefaultValue(null)]
        public virtual Image NormalUncheckedImage
        {
            get
            {
                return _normalUncheckedImage;
            }
            set
            {
                _normalUncheckedImage = value;
                // The control resizes itself to the image, so the last Normal image assigned,
                // checked or unchecked, sets the control's size. A null image leaves the size
                // unchanged.
                if (_normalUncheckedImage != null)
                {
                    Width = _normalUncheckedImage.Width;
                    Height = _normalUncheckedImage.Height;
                }
                // A repaint is needed only while this image could be showing. Other images are
                // picked up on the next state change.
                if (Enabled && ImageState == ImageState.Normal)
                {
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Gets or sets the image used when the button state
        /// is Over (i.e. the cursor is over the button) and
        /// the button is Unchecked.
        /// </summary>
        [Description("Image displayed when the user places the mouse over the button")]
        [Category("Appearance")]
        [DefaultValue(null)]
        public virtual Image OverUncheckedImage
        {
            get
            {
                return _overUncheckedImage;
            }
            set
            {
                _overUncheckedImage = value;
                if (Enabled && ImageState == ImageState.Over)
                {
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Gets or sets the image used when the button state
        /// is Disabled and the button is Unchecked.
        /// </summary>
        [Description("Image displayed when the button is disabled")]
        [Category("Appearance")]
        [DefaultValue(null)]
        public virtual Image DisabledUncheckedImage
        {
            get
            {
                return _disabledUncheckedImage;
            }
            set
            {
                _disabledUncheckedImage = value;
                // Disabled images are drawn whenever the control is disabled, whatever the value
                // of ImageState.
                if (!Enabled)
                {
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Gets or sets the image used when the button state
        /// is Pressed and the button is Unchecked.
        /// (i.e. the user holding down the left mouse button)
        /// </summary>
        [Description("Image displayed when the user presses the button")]
        [Category("Appearance")]
        [DefaultValue(null)]
        public virtual Image PressedUncheckedImage
        {
            get
            {
                return _pressedUncheckedImage;
            }
            set
            {
                _pressedUncheckedImage = value;
                if (Enabled && ImageState == ImageState.Pressed)
                {
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Gets or sets the image used when the button state
        /// is Normal and the button is Checked.
        /// </summary>
        [Description("Image displayed when the button is enabled and the mouse is not over or pressing the button.")]
        [Category("Appearance")]
        [DefaultValue(null)]
        public virtual Image NormalCheckedImage
        {
            get
            {
                return _normalCheckedImage;
            }
            set
            {
                _normalCheckedImage = value;
                if (_normalCheckedImage != null)
                {
                    Width = _normalCheckedImage.Width;
                    Height = _normalCheckedImage.Height;
                }
                if (Enabled && ImageState == ImageState.Normal)
                {
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Gets or sets the image used when the button state
        /// is Over (i.e. the cursor is over the button) and
        /// the button is Checked.
        /// </summary>
        [Description("Image displayed when the user places the mouse over the button")]
        [Category("Appearance")]
        [DefaultValue(null)]
        public virtual Image OverCheckedImage
        {
            get
            {
                return _overCheckedImage;
            }
            set
            {
                _overCheckedImage = value;
                if (Enabled && ImageState == ImageState.Over)
                {
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Gets or sets the image used when the button state
        /// is Disabled and the button is Checked.
        /// </summary>
        [Description("Image displayed when the button is disabled")]
        [Category("Appearance")]
        [DefaultValue(null)]
        public virtual Image DisabledCheckedImage
        {
            get
            {
                return _disabledCheckedImage;
            }
            set
            {
                _disabledCheckedImage = value;
                if (!Enabled)
                {
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Gets or sets the image used when the button state
        /// is Pressed and the button is Checked.
        /// (i.e. the user holding down the left mouse button)
        /// </summary>
        [Description("Image displayed when the user presses the button")]
        [Category("Appearance")]
        [DefaultValue(null)]
        public virtual Image PressedCheckedImage
        {
            get
            {
                return _pressedCheckedImage;
            }
            set
            {
                _pressedCheckedImage = value;
                if (Enabled && ImageState == ImageState.Pressed)
                {
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// The control is always drawn at the size taken from its images. Its size therefore never
        /// follows its text, and any value assigned is discarded.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override bool AutoSize
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        #region Normal Button Image Properties

        /// <summary>
        /// The picture properties of the base button are hidden from the designer and are not
        /// serialized, because OnPaint draws only the state images.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new Image Image
        {
            get
            {
                return base.Image;
            }
            set
            {
                base.Image = value;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new ContentAlignment ImageAlign
        {
            get
            {
                return base.ImageAlign;
            }
            set
            {
                base.ImageAlign = value;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new ImageList ImageList
        {
            get
            {
                return base.ImageList;
            }
            set
            {
                base.ImageList = value;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new int ImageIndex
        {
            get
            {
                return base.ImageIndex;
            }
            set
            {
                base.ImageIndex = value;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new string ImageKey
        {
            get
            {
                return base.ImageKey;
            }
            set
            {
                base.ImageKey = value;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new Image BackgroundImage
        {
            get
            {
                return base.BackgroundImage;
            }
            set
            {
                base.BackgroundImage = value;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new FlatStyle FlatStyle
        {
            get
            {
                return base.FlatStyle;
            }
            set
            {
                base.FlatStyle = value;
            }
        }

        #endregion

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public bool ClickRegionEnabled
        {
            get
            {
                return _clickRegionEnabled;
            }
            // This can only turn the region off. Turning it on needs one of the SetClickRegion
            // overloads, which build the path.
            set
            {
                if (value)
                {
                    throw new InvalidOperationException("ClickRegionEnabled can only be set to true by calling setClickRegion");
                }

                // The path and the Graphics object are released only when a region exists.
                if (_clickRegionEnabled)
                {
                    DestroyClickRegion();
                }

                _clickRegionEnabled = false;
            }
        }

        #endregion

        #region Constructor

        public ImageRadioButton()
        {
            // Runs before the mouse handlers are attached and before user painting is enabled.
            FlatStyle = FlatStyle.Flat;
            _clickRegionEnabled = false;

            MouseLeave += OnMouseLeave;
            MouseDown += OnMouseDown;
            MouseUp += OnMouseUp;
            MouseEnter += OnMouseEnter;
            MouseMove += OnMouseMove;

            // UserPaint routes all drawing through OnPaint, so the base radio glyph is never
            // drawn.
            SetStyle(ControlStyles.UserPaint, true);
        }

        #endregion

        #region Methods

        protected override void Dispose(bool pDisposing)
        {
            // Only the managed path and Graphics objects are released here. The base class handles
            // the rest.
            if (pDisposing)
            {
                // Dispose managed resources.
                if (_clickRegionEnabled)
                {
                    DestroyClickRegion();
                }
            }
            // Call base class implementation.
            base.Dispose(pDisposing);
        }

        /// <summary>
        /// Repaints first, so the new state is visible before subscribers react, which may include
        /// a paired button.
        /// </summary>
        protected void OnImageStateChanged()
        {
            Invalidate();
            if (ImageStateChanged != null)
            {
                ImageStateChanged(this,
                    new ImageStateEventArgs(ImageState));
            }
        }

        /// <summary>
        /// Create a click region for this button.  Once opertations are performed
        /// for this click region, this method should be used to create a backing path.
        /// </summary>
        private void CreateClickRegion()
        {
            DestroyClickRegion();
            _pathData = new GraphicsPath();
            _pathData.FillMode = FillMode.Winding;
            // Creates a window-based Graphics for hit testing, which forces the handle to be
            // created. Each call disposes the previous path and Graphics before replacing them.
            _graphics = Graphics.FromHwnd(Handle);
        }

        /// <summary>
        /// Destroys the click region made for this button from the backing store.
        /// </summary>
        private void DestroyClickRegion()
        {
            if (_pathData != null)
            {
                _pathData.Dispose();
            }
            if (_graphics != null)
            {
                _graphics.Dispose();
            }
        }

        /// <summary>
        /// Determines whether the specified point is within the user specified click region.
        /// </summary>
        /// <param name="pPoint">point to check</param>
        /// <returns>true of the click region is disabled or the point is within the click region</returns>
        protected bool IsPointInClickRegion(Point pPoint)
        {
            // When no region is set, every point counts as inside. Points are in client
            // coordinates of this control.
            return !_clickRegionEnabled || _pathData.IsVisible(pPoint, _graphics);
        }

        /// <summary>
        /// Sets the click region for this button, using the specified point as the center and the specified radius
        /// </summary>
        /// <param name="pCenter">the center point of the click region</param>
        /// <param name="pRadius">the radius of the click region</param>
        public void SetClickRegion(Point pCenter, int pRadius)
        {
            SetClickRegion(pCenter.X, pCenter.Y, pRadius);
        }

        /// <summary>
        /// Sets the click region for this button, using the specified x, y coordinates and width/height
        /// </summary>
        /// <param name="x">the left x coordinate of the rectangle</param>
        /// <param name="y">the top y coordinate of the rectangle</param>
        /// <param name="pWidth">the width of the rectangle</param>
        /// <param name="pHeight">the height of the rectangle</param>
        public void SetClickRegion(int x, int y, int pWidth, int pHeight)
        {
            SetClickRegion(new Rectangle(x, y, pWidth, pHeight));
        }

        /// <summary>
        /// Sets the click region for this button, using the specified x, y coordinates as the center and the specified radius 
        /// </summary>
        /// <param name="x">the center x coordinate of the ellipse</param>
        /// <param name="y">the center y coordinate of the ellipse</param>
        /// <param name="pRadius">the radius of the ellipse</param>
        public void SetClickRegion(int x, int y, int pRadius)
        {
            CreateClickRegion();
            if (_pathData != null)
            {
                // Each call builds a circle of diameter 2*radius from the centre. For example,
                // centre (20,20) with radius 10 gives the bounding box (10,10,20,20).
                _pathData.AddEllipse(x - pRadius, y - pRadius, pRadius * 2, pRadius * 2);
                _pathData.CloseFigure();
            }
            // Set only after the path exists, so IsPointInClickRegion never runs against a missing
            // path.
            _clickRegionEnabled = true;
        }

        /// <summary>
        /// Sets the click region for this button, using the specified rectangle
        /// </summary>
        /// <param name="pRectangle">the rectangle specifying the click region, with respect to other controls on screen</param>
        public void SetClickRegion(Rectangle pRectangle)
        {
            CreateClickRegion();
            if (_pathData != null)
            {
                _pathData.AddRectangle(pRectangle);
                _pathData.CloseFigure();
            }
            _clickRegionEnabled = true;
        }

        /// <summary>
        /// Sets the click region for this button, using the specified polygon
        /// </summary>
        /// <param name="pPoints">The points of the polygon, with respect to other controls on screen</param>
        public void SetClickRegion(Point[] pPoints)
        {
            CreateClickRegion();
            if (_pathData != null)
            {
                _pathData.AddPolygon(pPoints);
                _pathData.CloseFigure();
            }
            _clickRegionEnabled = true;
        }

        #endregion

        #region Event Handlers

        protected override void OnClick(EventArgs e)
        {
            // Clicks outside the shape are swallowed, so Checked does not change. The cursor
            // position is read when the click fires.
            if (!ClickRegionEnabled || IsPointInClickRegion(PointToClient(Cursor.Position)))
            {
                base.OnClick(e);
            }
        }

        protected virtual void OnMouseEnter(object sender, EventArgs e)
        {
            // Entering outside the shape shows the default cursor and keeps the Normal state.
            if (Enabled && IsPointInClickRegion(PointToClient(Cursor.Position)))
            {
                ImageState = ImageState.Over;
                Cursor = Cursors.Hand;
            }
            else
            {
                Cursor = Cursors.Default;
            }
        }

        protected virtual void OnMouseLeave(object sender, EventArgs e)
        {
            if (Enabled)
            {
                ImageState = ImageState.Normal;
            }
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Sets the cursor back to the default even after a press inside the region.
        /// </summary>
        protected virtual void OnMouseDown(object sender, MouseEventArgs e)
        {
            if (Enabled && IsPointInClickRegion(new Point(e.X, e.Y)))
            {
                ImageState = ImageState.Pressed;
            }
            Cursor = Cursors.Default;
        }

        protected virtual void OnMouseUp(object sender, MouseEventArgs e)
        {
            if (Enabled)
            {
                ImageState = ImageState.Normal;
            }
        }

        /// <summary>
        /// The disabled image takes priority over every state. When no image fits the state, the
        /// whole control is filled with gray.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            if (!Enabled && DisabledImage != null)
            {
                e.Graphics.DrawImage(DisabledImage, 0, 0, Size.Width, Size.Height);
            }
            else if (ImageState == ImageState.Normal && NormalImage != null)
            {
                e.Graphics.DrawImage(NormalImage, 0, 0, Size.Width, Size.Height);
            }
            else if (ImageState == ImageState.Over && OverImage != null)
            {
                e.Graphics.DrawImage(OverImage, 0, 0, Size.Width, Size.Height);
            }
            else if (ImageState == ImageState.Pressed && PressedImage != null)
            {
                e.Graphics.DrawImage(PressedImage, 0, 0, Size.Width, Size.Height);
            }
            else
            {
                e.Graphics.Clear(Color.Gray);
            }
        }

        /// <summary>
        /// Moving with a button held is treated as a press. Otherwise the move decides enter or
        /// leave against the shape, so the hover state follows the shape's edge rather than the
        /// rectangle.
        /// </summary>
        protected virtual void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!Enabled)
            {
                return;
            }
            else if (e.Button != MouseButtons.None)
            {
                OnMouseDown(sender, e);
            }
            else if (IsPointInClickRegion(new Point(e.X, e.Y)))
            {
                OnMouseEnter(sender, e);
            }
            else
            {
                OnMouseLeave(sender, e);
            }
        }

        /// <summary>
        /// An event handler that responds to a state change in a button
        /// </summary>
        /// <param name="sender"> the sender of the event</param>
        /// <param name="e">the parameters of the event</param>
        protected void ImageStateChangedHandler(object sender, ImageStateEventArgs e)
        {
            // Copies the state of the paired button. The setter's equality check ends the echo
            // between the two buttons.
            if (e != null)
            {
                ImageState = e.ImageState;
            }
        }

        /// <summary>
        /// An event handler that responds to the event of enabling or disabling a button.
        /// </summary>
        /// <param name="sender">the sender of the event</param>
        /// <param name="e">the parameters of the event</param>
        protected void EnabledChangedHandler(object sender, EventArgs e)
        {
            var c = sender as Control;
            if (c != null)
            {
                // Keeps the enabled state of the pair in step. Setting Enabled to the same value
                // raises no event, so the loop stops.
                Enabled = c.Enabled;
            }
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Creates an event mapping between the specified
        /// buttons
        /// </summary>
        /// <param name="pButtonA">the first button in the pair</param>
        /// <param name="pButtonB">the second button in the pair</param>
        public static void EnablePair(ImageRadioButton pButtonA, ImageRadioButton pButtonB)
        {
            // each button subscribes to the other's state and enabled changes,
            // so that together they form a pair (e.g. zoom in / zoom out)
            pButtonA.ImageStateChanged += new ImageStateChangedHandler(pButtonB.ImageStateChangedHandler);
            pButtonB.ImageStateChanged += new ImageStateChangedHandler(pButtonA.ImageStateChangedHandler);
            pButtonA.EnabledChanged += new EventHandler(pButtonB.EnabledChangedHandler);
            pButtonB.EnabledChanged += new EventHandler(pButtonA.EnabledChangedHandler);
        }

        /// <summary>
        /// Removes the event mapping that was created with a call to EnablePair.
        /// In other words, calling DisablePair is the opposite to calling EnablePair, and
        /// they should always be called in pairs.
        /// </summary>
        /// <param name="pButtonA">the first button in the pair</param>
        /// <param name="pButtonB">the second button in the pair</param>
        public static void DisablePair(ImageRadioButton pButtonA, ImageRadioButton pButtonB)
        {
            // Removal works because the delegates compare equal by target and method, even though
            // they are new instances.
            pButtonA.ImageStateChanged -= new ImageStateChangedHandler(pButtonB.ImageStateChangedHandler);
            pButtonB.ImageStateChanged -= new ImageStateChangedHandler(pButtonA.ImageStateChangedHandler);
            pButtonA.EnabledChanged -= new EventHandler(pButtonB.EnabledChangedHandler);
            pButtonB.EnabledChanged -= new EventHandler(pButtonA.EnabledChangedHandler);
        }

        #endregion
    }
}
