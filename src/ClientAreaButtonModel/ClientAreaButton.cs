using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace FenveNor.ClientAreaButtonModel
{
    /// <summary>
    /// A client area caption button.
    /// </summary>
    public class ClientAreaButton : Control
    {
        /// <summary>The possible visual states of a button.</summary>
        public enum EState
        {
            /// <summary>The button is in its normal state.</summary>
            NORMAL = 0, 
            /// <summary>The mouse is hovering over the button.</summary>
            HOT = 1,
            /// <summary>The button is being pressed by the user.</summary>
            PRESSED = 2
        }

        /// <summary>The possible types of buttons.</summary>
        public enum EButtonType
        {
            CLOSE_BUTTON = 0,
            MIN_BUTTON = 1,
            MAX_BUTTON = 2
        }

		#region Constants
		/// <summary>
		/// Part ids of the "Window" theme class that DrawThemeBackground expects for the minimize,
		/// maximize and close buttons.
		/// </summary>
		protected const int WP_MINBUTTON = 15;                            
		protected const int WP_MAXBUTTON = 17;                            
		protected const int WP_CLOSEBUTTON = 18;                          
		/// <summary>
		/// State ids passed with those parts, so they must stay in step with the theme API's
		/// caption button states.
		/// </summary>
		protected const int CBS_NORMAL    = 1;                             
		protected const int CBS_HOT       = 2;                             
		protected const int CBS_PUSHED    = 3;                             
		protected const int HWND_TOPMOST	= -1;						
		protected const int SWP_NOACTIVATE  = 0x0010;					
		protected const int SW_SHOWNOACTIVATE = 4;						
		#endregion

		#region Members
		[DllImport("UxTheme.dll")]
		protected static extern int IsThemeActive();
	
		[DllImport("UxTheme.dll")]
		protected static extern IntPtr OpenThemeData(IntPtr hWnd,
			[MarshalAs(UnmanagedType.LPTStr)] String classList);

		[DllImport("UxTheme.dll")]
		protected static extern void CloseThemeData(IntPtr hTheme);

		[DllImport("UxTheme.dll")]
		protected static extern void DrawThemeBackground(IntPtr hTheme, IntPtr hDC,
			int partId, int stateId, ref RECT rect, ref RECT clipRect);

		[DllImport("User32.dll")]
		protected static extern bool ShowWindow(IntPtr hWnd, int flags);

		[DllImport("user32.dll")]
		protected static extern bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
		#endregion
		/// <summary>
		/// Set by each subclass constructor; the base class keeps the default of 0, which draws a
		/// close button.
		/// </summary>
		protected EButtonType buttonType;
        /// <summary>
        /// actualState follows mouse enter, leave, down and up, and displayState is what gets
        /// painted. They differ only after a press is dragged outside the button, so moving back in
        /// can restore the pressed look.
        /// </summary>
        protected EState actualState;
		protected EState displayState;

		/// <summary>
		/// Explicit offsets match the Win32 RECT layout of four 32-bit ints, so the struct can be
		/// passed by ref to DrawThemeBackground.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		protected struct RECT
		{
			[FieldOffset (0)]
			public int			Left;				
			[FieldOffset (4)]
			public int			Top;                        
			[FieldOffset (8)]
			public int			Right;                      
			[FieldOffset (12)]
			public int			Bottom;                     

			/// <summary>
			/// Stores edges, not sizes: Rectangle(2, 3, 10, 20) gives Left 2, Top 3, Right 12,
			/// Bottom 23.
			/// </summary>
			public RECT(Rectangle bounds)
			{
				Left = bounds.Left;
				Top = bounds.Top;
				Right = bounds.Right;
				Bottom = bounds.Bottom;
			}

			/// <summary>
			/// Rebuilds width and height from the edges, so converting a RECT made from a Rectangle
			/// returns the same rectangle.
			/// </summary>
			public static implicit operator Rectangle(RECT value)
			{
				return new Rectangle(value.Left, value.Top, 
					value.Right - value.Left, value.Bottom - value.Top);
			}
		}

        /// <summary>
        /// Initializes with default button state.
        /// </summary>
		public ClientAreaButton()
        {		
		}

        /// <summary>
        /// Returns the button to a normal state.
        /// </summary>
	    public void ResetToDefaultState()
		{
	        actualState = EState.NORMAL;
            displayState = EState.NORMAL;
		    // Refresh repaints at once, while the mouse handlers only Invalidate and let the next
		    // paint pick up the change.
		    Refresh();
		}

        /// <summary>
        /// Called to paint the button.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pevent)
        {
            Rectangle rectangle = pevent.ClipRectangle;
            // The button is drawn over its whole client area; only the clip area is painted.
            RECT updateRect = new RECT(ClientRectangle);
            RECT clipArea = new RECT(rectangle);
			

            /* Erase the background */
            using (Pen backPen = new Pen(BackColor))
                pevent.Graphics.DrawRectangle(backPen, pevent.ClipRectangle);

            // A zero handle means no theme data is available, for example with visual styles off,
            // and the button falls back to ControlPaint drawing.
            IntPtr hTheme = OpenThemeData(Handle, "Window");
            if(hTheme != IntPtr.Zero)
            {
                /* Convert the display state to a value that the API understands */
                int themeState = CBS_NORMAL;
                // If the enum holds an unexpected value, the CBS_NORMAL default is drawn.
                switch (displayState)
                {
                    case EState.NORMAL:
                        themeState = CBS_NORMAL;
                        break;
                    case EState.HOT:
                        themeState = CBS_HOT;
                        break;
                    case EState.PRESSED:
                        themeState = CBS_PUSHED;
                        break;
                }

                /* Convert the window ype to a value that the API understands */
                int themeWindowType = WP_CLOSEBUTTON;
                switch(buttonType)
                {
                    case EButtonType.CLOSE_BUTTON:
                        themeWindowType = WP_CLOSEBUTTON;
                        break;
                    case EButtonType.MIN_BUTTON:
                        themeWindowType = WP_MINBUTTON;
                        break;
                    case EButtonType.MAX_BUTTON:
                        themeWindowType = WP_MAXBUTTON;
                        break;
                }

                /* Draw the themed border */
                IntPtr pevHdc = pevent.Graphics.GetHdc();
                DrawThemeBackground(hTheme, pevHdc, themeWindowType, themeState, ref updateRect, ref clipArea);
                // The DC must be released before the Graphics is used again, because the Graphics
                // cannot draw while its HDC is held.
                pevent.Graphics.ReleaseHdc(pevHdc);

                // A theme handle is opened and closed on every paint, so none is kept between
                // paints.
                CloseThemeData(hTheme);
            }
            else
            {
                DrawLegacyButton(pevent.Graphics, updateRect);
            }
        }

        /// <summary>
        /// Draws the button for OSes that do not support advanced visual styles.
        /// </summary>
        /// <param name="graphics">The graphics device to use.</param>
        /// <param name="rect">The area of the screen.</param>
        protected void DrawLegacyButton(Graphics graphics, RECT rect)
        {
            /* Convert the display state to a value that the API understands */
            ButtonState dstyle = ButtonState.Normal;
            switch (displayState)
            {
                case EState.NORMAL:
                    dstyle = ButtonState.Normal;
                    break;
                // ControlPaint's ButtonState has no hot state, so hover looks the same as normal
                // on the unthemed path.
                case EState.HOT:
                    dstyle = ButtonState.Normal;
                    break;
                case EState.PRESSED:
                    dstyle = ButtonState.Pushed;
                    break;
            }

            /* Convert the window ype to a value that the API understands */
            CaptionButton cbstyle = CaptionButton.Close;
            switch(buttonType)
            {
                case EButtonType.CLOSE_BUTTON:
                    cbstyle = CaptionButton.Close;
                    break;
                case EButtonType.MIN_BUTTON:
                    cbstyle = CaptionButton.Minimize;
                    break;
                case EButtonType.MAX_BUTTON:
                    cbstyle = CaptionButton.Maximize;
                    break;
            }

            /* Draw the button itself */
            System.Windows.Forms.ControlPaint.DrawCaptionButton(graphics, rect, cbstyle, dstyle);

        }

        /// <summary>
        /// Sets the hot state and redraws to show it.
        /// </summary>
        /// <param name="e">The event's arguments.</param>
        protected override void OnMouseEnter(EventArgs e)
        {
            actualState = EState.HOT;
            displayState = EState.HOT;
            Invalidate();
            base.OnMouseEnter (e);
        }

        /// <summary>
        /// Sets the normal state and redraws to show it.
        /// </summary>
        /// <param name="e">The event's arguments.</param>
        protected override void OnMouseLeave(EventArgs e)
        {
            actualState = EState.NORMAL;
            displayState = EState.NORMAL;
            Invalidate();
            base.OnMouseLeave (e);
        }

        /// <summary>
        /// Informs the button that the mouse button has been pressed.
        /// </summary>
        /// <param name="mevent">The mouse event's arguments.</param>
        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            // Only the left button changes state, but any button still invalidates.
            if(mevent.Button == MouseButtons.Left)
            {
                actualState = EState.PRESSED;
                displayState = EState.PRESSED;
            }
            Invalidate();
            base.OnMouseDown (mevent);
        }

        /// <summary>
        /// Informs the button that the mouse button has been released.
        /// </summary>
        /// <param name="mevent">The mouse event's arguments.</param>
        protected override void OnMouseUp(MouseEventArgs mevent)
        {
            if(mevent.Button == MouseButtons.Left)
            {
                actualState = EState.NORMAL;
                displayState = EState.NORMAL;
            }
            Invalidate();
            base.OnMouseUp (mevent);
        }

        /// <summary>
        /// Reports mouse movement over the button.
        /// </summary>
        /// <param name="mevent">The relevant mouse event.</param>
        protected override void OnMouseMove(MouseEventArgs mevent)
        {
            // Built from the control's own size because mevent.Location is in client coordinates.
            Rectangle clientArea = new Rectangle(0, 0, this.Width, this.Height);

            /* If the mouse is inside our client region */
            if (clientArea.Contains(mevent.Location))
            {
                /* and we are not already showing the actual state */
                if (displayState != actualState)
                {
                    /* Then redraw to show the actual state */
                    displayState = actualState;
                    // Reached when a held press comes back over the button, so the pressed look
                    // returns.
                    Invalidate();
                }
            }
            /* Otherwise if the mouse is not inside our client region */
            else
            {
                /* But we are not showing normal */
                if (displayState != EState.NORMAL)
                {
                    /* Then redraw to show normal */
                    displayState = EState.NORMAL;
                    // actualState stays PRESSED here. Only the drawing switches to normal while
                    // the press is outside the bounds.
                    Invalidate();
                }
            }
            base.OnMouseMove (mevent);
        }


    }
}
