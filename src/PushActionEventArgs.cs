namespace DigitalWM
{
    /// <summary>
    /// Handler for ShapeButton.PushAction, raised after every toggle with the new pushed state.
    /// </summary>
    public delegate void PushActionEventHandler(object sender, PushActionEventArgs arg);

    /// <summary>
    /// Carries the pushed state of a toggle ShapeButton after the flip.
    /// </summary>
    public class PushActionEventArgs : System.EventArgs
    {
        public PushActionEventArgs(bool pushed)
        {
            Pushed = pushed;
        }

        public bool Pushed { get; }
    }
}
