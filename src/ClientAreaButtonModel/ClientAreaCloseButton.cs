using System.Windows.Forms;

namespace FenveNor.ClientAreaButtonModel
{
    /// <summary>
    /// Caption button painted with the close glyph; it only sets the type.
    /// </summary>
    public class ClientAreaCloseButton : ClientAreaButton
    {
        /// <summary>
        /// Sets the button type.
        /// </summary>
        public ClientAreaCloseButton()
        {
            buttonType = EButtonType.CLOSE_BUTTON;
        }
    }
}
