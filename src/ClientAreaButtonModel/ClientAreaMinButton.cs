using System.Windows.Forms;

namespace FenveNor.ClientAreaButtonModel
{
    /// <summary>
    /// Caption button painted with the minimize glyph; it only sets the type.
    /// </summary>
    public class ClientAreaMinButton : ClientAreaButton
    {
        /// <summary>
        /// Sets the button type.
        /// </summary>
        public ClientAreaMinButton()
        {
            buttonType = EButtonType.MIN_BUTTON;
        }
    }
}
