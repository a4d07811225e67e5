/*
 * Declares the Cel35x instrument control, adding nothing to its base class.
 */
namespace FenveNor.InstrumentModel.Cel35xModel
{
    internal class Cel35xControl : InstrumentControl
    {
        public Cel35xControl() : base()
        {
        }
    }
}
