using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;


namespace QualaZo.Common.Utilities.Gui
{
	/// <summary>
	/// Customized Check box to be used instead of the provided windows check box
	/// this ckeck box is a image control button which is a user control with a button 
	/// with attributes which can be set by the user at the design time.
	/// It accepts images that are changed on different events like clicking holding and releasing the button. 
	/// The images that are used by this user control are as followed 
	/// 1. Normal Checked Image -> The image to be displayed when the button is checked
	/// 2. Pressed Checked Image -> The image to be displayed when the button is clicked/pressed and still checked
	/// 3. Disabled Checked Image -> The image to be displayed when the button is disabled and still checked
	/// 4. Over Checked Image -> The image to be displayed when the mouse is over the button and the button is checked
	/// 5. Normal Image -> The image to be displayed when the button is enabled and the mouse is not over or pressing the button.
	/// 6. Over Image -> The image displayed when the user places the mouse over the button
	/// 7. Disabled Image -> The image displayed when the button is disabled
	/// 8. Pressed Image -> The image displayed when the user clicks the button
	/// The images are all changed on different events, this control is designed to be conformed 
	/// with our guidelines for Control design consistency. The displayed image is chosen every time the
	/// state of the button changes(mouse over,mouse out, mouse click,on release). 
	/// The transition can be to any state from any other state.
	/// </summary>
	public class ImageCheckBox : CheckBox, IImageStateProvider
	{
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
		[CLSCompliant(false)]
		protected Graphics _graphics;

		/// <summary>
		/// Overrides the ImageState defined by the IImageStateProvider to allow the derieved classes
		/// to implement the members. As the setter and getter are different being in the in sync with
		/// the derieved class.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ImageState ImageState
		{
			get { return _imageState; }
			protected set
			{
				// Do nothing if nothing has changed.
				if (value == _imageState)
					return;

                // Only Normal, Over and Pressed are accepted, and only when the image for the
                // current Checked value is set; any other value, or a missing image, leaves the
                // state as it was without raising ImageStateChanged.
                if (value == ImageState.Normal && NormalImage != null)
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
					// No change to image or invalid state.
					return;
				}

				// Invalidate visual and notify subscribers (thus propagate notification).
				OnImageStateChanged();
			}
		}

		/// <summary>
		/// Currently used Image in the UI, decides which image should be on the User control.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		private Image NormalImage
		{
            // Checked is read on every call, so toggling Checked switches between the checked and
            // unchecked set without any change to ImageState.
            get { return (Checked) ? NormalCheckedImage : NormalUncheckedImage;}
		}
		
		/// <summary>
		/// Currently used Image in the UI, decides which image should be on the User control.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		private Image OverImage
		{
		    get { return (Checked) ? OverCheckedImage : OverUncheckedImage; }
		}
		
		/// <summary>
		/// Currently used Image in the UI, decides which image should be on the User control.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		private Image DisabledImage
		{
		    get { return (Checked) ? DisabledCheckedImage : DisabledUncheckedImage; }
		}
		
		/// <summary>
		/// Currently used Image in the UI, decides which image should be on the User control.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		private Image PressedImage
		{
            get { return (Checked) ? PressedCheckedImage : PressedUncheckedImage; }
		}

        /// <summary>
        /// Unchecked Image shown when the button is normal
        /// </summary>
        [Category("Appearance")]
        [DefaultValue(null)]
        [Description("Image displayed when the button is enabled and the mouse is not over or pressing the button.")]
        public virtual Image NormalUncheckedImage
        {
            get { return _normalUncheckedImage; }
            set
            {
                _normalUncheckedImage = value;
                if (_normalUncheckedImage != null)
                {
                    // Setting a normal picture resizes the control to match it; the checked and
                    // unchecked normal pictures should share one size, because whichever is set
                    // last decides the size.
                    Width = _normalUncheckedImage.Width;
                    Height = _normalUncheckedImage.Height;
                }
                // Only invalidate when this picture could be the one shown; while the mouse is
                // over or pressing, the other picture is drawn.
                if (Enabled && (ImageState == ImageState.Normal))
                {
                    // Force invalidation if this image is shown but we're not over the control.
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Unchecked Image shown when the mouse is over the button
        /// </summary>
        [Category("Appearance")]
        [DefaultValue(null)]
        [Description("Image displayed when the user places the mouse over the button")]
        public virtual Image OverUncheckedImage
        {
            get { return _overUncheckedImage; }
            set
            {
                _overUncheckedImage = value;
                if (Enabled && (ImageState == ImageState.Over))
                {
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Unchecked Image shown when the button is Disabled
        /// </summary>
        [Category("Appearance")]
        [DefaultValue(null)]
        [Description("Image displayed when the button is disabled")]
        public virtual Image DisabledUncheckedImage
        {
            get { return _disabledUncheckedImage; }
            set
            {
                _disabledUncheckedImage = value;
                // The disabled pictures are drawn only while the control is disabled, whatever
                // ImageState is.
                if (!Enabled)
                {
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Unchecked Image shown when the mouse is pressing the button
        /// </summary>
        [Category("Appearance")]
        [DefaultValue(null)]
        [Description("Image displayed when the user presses the button")]
        public virtual Image PressedUncheckedImage
        {
            get { return _pressedUncheckedImage; }
            set
            {
                _pressedUncheckedImage = value;
                if (Enabled && (ImageState == ImageState.Pressed))
                {
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Checked Image shown when the button is normal
        /// </summary>
        [Category("Appearance")]
        [DefaultValue(null)]
        [Description("Image displayed when the button is enabled and the mouse is not over or pressing the button.")]
        public virtual Image NormalCheckedImage
        {
            get { return _normalCheckedImage; }
            set
            {
                _normalCheckedImage = value;
                if (_normalCheckedImage != null)
                {
                    Width = _normalCheckedImage.Width;
                    Height = _normalCheckedImage.Height;
                }
                if (Enabled && (ImageState == ImageState.Normal))
                {
                    // Force invalidation if this image is shown but we're not over the control.
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Checked Image shown when the mouse is over the button
        /// </summary>
        [Category("Appearance")]
        [DefaultValue(null)]
        [Description("Image displayed when the user places the mouse over the button")]
        public virtual Image OverCheckedImage
        {
            get { return _overCheckedImage; }
            set
            {
                _overCheckedImage = value;
                if (Enabled && (ImageState == ImageState.Over))
                {
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Checked Image shown when the button is Disabled
        /// </summary>
        [Category("Appearance")]
        [DefaultValue(null)]
        [Description("Image displayed when the button is disabled")]
        public virtual Image DisabledCheckedImage
        {
            get { return _disabledCheckedImage; }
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
        /// Checked Image shown when the mouse is pressing the button
        /// </summary>
        [Category("Appearance")]
        [DefaultValue(null)]
        [Description("Image displayed when the user presses the button")]
        public virtual Image PressedCheckedImage
        {
            get { return _pressedCheckedImage; }
            set
            {
                _pressedCheckedImage = value;
                if (Enabled && (ImageState == ImageState.Pressed))
                {
                    Invalidate();
                }
            }
        }

        #region Overridden Supressed Properties

		/// <summary>
		/// Supresses the available base class property to ensure it is never used accidentally.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override bool AutoSize
		{
			// Always false, and setting it does nothing, so the base check box can never resize
			// the control away from the size taken from the normal picture.
			get{return false;}
			set{}
		}

		/// <summary>
		/// Supresses the available base class property to ensure it is never used accidentally.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public new Image Image
		{
			get{return base.Image;}
			set{base.Image = value;}
		}

		/// <summary>
		/// Supresses the available base class property to ensure it is never used accidentally.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public new ContentAlignment ImageAlign
		{
			get{return base.ImageAlign;}
			set{base.ImageAlign = value;}
		}

		/// <summary>
		/// Supresses the available base class property to ensure it is never used accidentally.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public new ImageList ImageList
		{
			get{return base.ImageList;}
			set{base.ImageList = value;}
		}

		/// <summary>
		/// Supresses the available base class property to ensure it is never used accidentally.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public new int ImageIndex
		{
			get{return base.ImageIndex;}
			set{base.ImageIndex = value;}
		}

		/// <summary>
		/// Supresses the available base class property to ensure it is never used accidentally.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public new string ImageKey
		{
			get{return base.ImageKey;}
			set{base.ImageKey = value;}
		}
		
		/// <summary>
		/// Supresses the available base class property to ensure it is never used accidentally.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public new Image BackgroundImage
		{
			get{return base.BackgroundImage;}
			set{base.BackgroundImage = value;}
		}

		/// <summary>
		/// Supresses the available base class property to ensure it is never used accidentally.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public new FlatStyle FlatStyle
		{
			get{return base.FlatStyle;}
			set{base.FlatStyle = value;}
		}

        #endregion

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool ClickRegionEnabled
		{
			get { return _clickRegionEnabled; }
			set
			{
				// True is rejected because a region needs a shape; SetClickRegion is the only way
				// to turn it on.
				if (value)
					throw new InvalidOperationException("ClickRegionEnabled can only be set to true by calling setClickRegion");

				// Setting false frees the path and the graphics object made from the window
				// handle.
				if (_clickRegionEnabled)
					DestroyClickRegion();

				_clickRegionEnabled = false;
			}
		}

        /// <summary>
        ///     Used to notify other user controls that a state change of the button has occurred For e.g.
        ///     If radio buttons are supposed to be state dependent then the two controls can subscribe to 
        ///     the ImageStateChangedHandler of each other. In case of radio buttons the two controls subscribe 
        ///     to each other so if one button is pushed it notifies the other that he should be updated to 
        ///     show the normal Up image. Also one image control object when created is always registered to 
        ///     a event handler defined by the name. ImageStateChangedHandler. This ntoifies the button of 
        ///     objects that it should change its state
        /// </summary>
        [Category("Echo")]
        [Description("Notifies subscribers that a state change in the button has occurred, typically another ImageControls button")]
        public event ImageStateChangedHandler ImageStateChanged;

		/// <summary>
		/// Constructor for the class called when the control is instantiated. This creates 
		/// an instance of the control and sets the default appearance to be flat.
		/// The constructor also registers all the event handlers that are going to be used by the
		/// control 
		/// </summary>
        public ImageCheckBox()
		{
			// Prevent window themes from overriding this control's appearance.
			FlatStyle = FlatStyle.Flat;
			_clickRegionEnabled = false;
			// These handlers are attached to this control's own events, so derived classes change
			// their behaviour by overriding the virtual handlers rather than attaching new ones.
			MouseLeave += new EventHandler(OnMouseLeave);
			MouseDown += new MouseEventHandler(OnMouseDown);
			MouseUp += new MouseEventHandler(OnMouseUp);
			MouseEnter += new EventHandler(OnMouseEnter);
			MouseMove += new MouseEventHandler(OnMouseMove);
            // With UserPaint set, OnPaint below draws the whole face and the base check box does
            // not draw its own box or text.
            SetStyle(ControlStyles.UserPaint, true);
		}

		/// <summary>
		/// Dispose control resources.
		/// </summary>
		/// <param name="pDisposing"></param>
		protected override void Dispose( bool pDisposing )
		{
			if( pDisposing )
			{
				// The path and graphics object exist only while a click region is enabled, so that
				// flag decides whether there is anything to free.
				if (_clickRegionEnabled)
					DestroyClickRegion();
			}

			base.Dispose( pDisposing );
		}

        /// <summary>
		/// Used by derieved classes to notify other objects of the Imagestate change
		/// </summary>
		protected void OnImageStateChanged()
		{
			// Invalidate here so that we don't have to 
			// worry about it in subscribers.
			Invalidate();

			// Notify subscribers.
			if (ImageStateChanged != null)
				ImageStateChanged(this, new ImageStateEventArgs(ImageState));
		}

		private void CreateClickRegion()
		{
			DestroyClickRegion();
			_pathData = new GraphicsPath();
			_pathData.FillMode = FillMode.Winding;
			// This creates the window handle if it does not exist yet, so a click region should be
			// set on the UI thread.
			_graphics = Graphics.FromHwnd(Handle);
		}

		private void DestroyClickRegion()
		{
			if(_pathData != null)
                _pathData.Dispose();
			if (_graphics != null)
                _graphics.Dispose();
		}

		/// <summary>
		/// Used to test if a point is within our click region
		/// </summary>
		/// <param name="pPoint">Point to check</param>
		protected bool IsPointInClickRegion(Point pPoint)
		{
			// With no click region every point counts as inside, so callers never need to check
			// ClickRegionEnabled first; when a region is set, _pathData and _graphics are both
			// expected to be non-null.
			return !_clickRegionEnabled || _pathData.IsVisible(pPoint, _graphics);
		}

		/// <summary>
		/// Sets the click region to an ellipse with the given center point and radius.
		/// </summary>
		/// <param name="pCenter">Center of the click region to create</param>
		/// <param name="pRadius">Radius of the click region to create</param>
		public void SetClickRegion(Point pCenter, int pRadius)
		{
			SetClickRegion(pCenter.X, pCenter.Y, pRadius);
		}

		/// <summary>
		/// Sets the click region to a rectangle with the given position and size.
		/// </summary>
		/// <param name="x">X of the top-left of the click region to create</param>
		/// <param name="y">Y of the top-left of the click region to create</param>
		/// <param name="pWidth">Width of the click region to create</param>
		/// <param name="pHeight">Height of the click region to create</param>
		public void SetClickRegion(int x, int y, int pWidth, int pHeight)
		{
            SetClickRegion(new Rectangle(x, y, pWidth, pHeight));
		}

		/// <summary>
		/// Sets the click region to an ellipse with the given center point and radius.
		/// </summary>
		/// <param name="x">X of the center of the click region to create</param>
		/// <param name="y">Y of the center of the click region to create</param>
		/// <param name="pRadius">Radius of the click region to create</param>
		public void SetClickRegion(int x, int y, int pRadius)
		{
			// Every call disposes of any earlier path and graphics object and makes new ones, and
			// the new shape replaces the old rather than adding to it.
			CreateClickRegion();
			if(_pathData != null) 
			{
				// The ellipse is given by its bounding box, so a centre of (20, 20) with radius 10
				// becomes the box at (10, 10) that is 20 wide and 20 high.
				_pathData.AddEllipse(x - pRadius, y - pRadius, pRadius * 2, pRadius * 2);
				_pathData.CloseFigure();
			}
			_clickRegionEnabled = true;
		}

		/// <summary>
		/// Sets the click region with the given rectangle.
		/// </summary>
		/// <param name="pRectangle">The rectangle to use as the click region.</param>
		public void SetClickRegion(Rectangle pRectangle)
		{
			CreateClickRegion();
			if(_pathData != null) 
			{
				_pathData.AddRectangle(pRectangle);
				_pathData.CloseFigure();
			}
			_clickRegionEnabled = true;
		}

		/// <summary>
		/// Sets the click region with the given points.
		/// </summary>
		/// <param name="pPoints">The points to use as the click region</param>
		public void SetClickRegion(Point[] pPoints)
		{
			CreateClickRegion();
			if(_pathData != null) 
			{
				_pathData.AddPolygon(pPoints);
				_pathData.CloseFigure();
			}
			_clickRegionEnabled = true;
		}

        /// <summary>
        /// Raises the OnClick event of the base class when the cursor is within the click region
        /// </summary>
        /// <param name="e">The event data object.</param>
        protected override void OnClick(EventArgs e)
        {
            // The cursor position is read at click time rather than taken from the mouse event, so
            // a click raised without the mouse, such as from the keyboard, is still filtered by
            // where the cursor is.
            if (!ClickRegionEnabled || IsPointInClickRegion(PointToClient(Cursor.Position)))
            {
                base.OnClick(e);
            }
        }

        /// <summary>
        /// Handles the MouseEnter event, sets the current image state to Over and sets the cursor to a hand. The OnMouseEnter responds to the invocation of the Mouse-Enter event.
        /// </summary>
        /// <param name="sender">Represents the object that raised this event.</param>
        /// <param name="e">The event information.</param>
        protected virtual void OnMouseEnter(Object sender, EventArgs e)
        {
            // Entering over a part outside the click region keeps the current picture and shows
            // the default cursor, so only the clickable area looks active.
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

        /// <summary>
        /// Handles the MouseLeave event, sets the current image state to Normal and sets the cursor to 
        /// default. The OnMouseLeave responds to the invocation of the Mouse-Leave event.
        /// </summary>
        /// <param name="sender">Represents the object that raised this event.</param>
        /// <param name="e">The event information.</param>
        protected virtual void OnMouseLeave(Object sender, EventArgs e)
        {
            // A disabled control keeps its state; the cursor is still reset so a hand cursor never
            // stays behind after the mouse leaves.
            if (Enabled)
                ImageState = ImageState.Normal;
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Handles the MouseDown event, sets the current image state to Pressed and sets the cursor to the
        /// default cursor. The OnMouseDown responds to the invocation of the Mouse-Down event.
        /// </summary>
        /// <param name="sender">Represents the object that raised this event.</param>
        /// <param name="e">The event information in terms of mouse button, clicks, coordinates.</param>
        protected virtual void OnMouseDown(Object sender, MouseEventArgs e)
        {
            // Presses outside the click region do not show the pressed picture, which matches
            // OnClick ignoring them.
            if (Enabled && IsPointInClickRegion(new Point(e.X, e.Y)))
            {
                ImageState = ImageState.Pressed;
            }
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Handles the MouseUp event and sets the current image state to Normal.
        /// The OnMouseUp responds to the invocation of the Mouse-Up event.
        /// </summary>
        /// <param name="sender">Represents the object that raised this event.</param>
        /// <param name="e">The event information in terms of mouse button, clicks, coordinates</param>
        protected virtual void OnMouseUp(Object sender, MouseEventArgs e)
        {
            if (Enabled)
            {
                // Releasing returns to Normal even while the mouse is still over the control; the
                // next mouse move sets Over again.
                ImageState = ImageState.Normal;
            }
        }

        /// <summary>
        /// Raises the Paint event, and draws the image that corresponds to the current state of the
        /// button. The OnPaint responds to the invocation of the Paint event.
        /// </summary>
        /// <param name="e">The event information (PaintEventArgs).</param>
        protected override void OnPaint(PaintEventArgs e)
        {
            // Disabled is tested first, so a disabled control shows its disabled picture whatever
            // ImageState holds; with no disabled picture set it falls through to the state
            // pictures.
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
                // Reached when no picture exists for the current look, including the Disabled
                // state, which the ImageState setter never stores and so never draws here.
                e.Graphics.Clear(Color.Gray);
            }
        }

        /// <summary>
        /// Handles the MouseMove event and invokes the mousedown, mouseenter or mouseleave
        /// functions depending on the buttons and the position of the mouse. The OnMouseMove responds to the 
        /// invocation of the MouseMove event.
        /// </summary>
        /// <param name="sender">Represents the object that raised this event.</param>
        /// <param name="e">The event information in terms of mouse button, clicks, coordinates.</param>
        protected virtual void OnMouseMove(Object sender, MouseEventArgs e)
        {
            if (!Enabled)
                return;

            // A move with any button held is treated as a press, so dragging back over the control
            // re-shows the pressed picture; the press handler itself still tests the click region.
            if (e.Button != MouseButtons.None)
                OnMouseDown(sender, e);
            else if (IsPointInClickRegion(new Point(e.X, e.Y)))
                OnMouseEnter(sender, e);
            else OnMouseLeave(sender, e);
        }

        /// <summary>
        /// Changes the State of the button in consultation with another button object when the
        /// state of the button object is changed.
        /// </summary>
        /// <param name="sender">The object that invoked the handler</param>
        /// <param name="e">The values of the button which triggered the handler</param>
        protected void ImageStateChangedHandler(Object sender, ImageStateEventArgs e)
        {
            // The incoming state goes through the same setter, so it is ignored when this control
            // has no picture for it; that also stops two controls subscribed to each other from
            // notifying one another endlessly once their states match.
            if (e != null)
                ImageState = e.ImageState;
        }

        /// <summary>
        /// This function handles the event of state change of other widgets based on which
        /// this button should check its state and accordingly act to possibly becoming
        /// enabled. For e.g. When the there are two different controls or checkboxes to turn
        /// on and turn off the radio units then the enabled state of both the buttons should
        /// be controlled by the state of the radio.
        /// </summary>
        /// <param name="sender">The object that invoked the handler</param>
        /// <param name="e">The values of the button which triggered the handler</param>
        protected void EnabledChangedHandler(Object sender, EventArgs e)
        {
            // Copies the Enabled value of whichever control raised the event; a sender that is not
            // a Control is ignored.
            var control = sender as Control;
            if (control != null)
                Enabled = control.Enabled;
        }

	}
}
