using System.Windows.Forms;

namespace FenveNor.ClientAreaButtonModel
{
    /// <summary>
    /// Caption button painted with the maximize glyph; it only sets the type.
    /// </summary>
    public class ClientAreaMaxButton : ClientAreaButton
    {
        /// <summary>
        /// Sets the button type.
        /// </summary>
        public ClientAreaMaxButton()
        {
            buttonType = EButtonType.MAX_BUTTON;
        }
    }
}
