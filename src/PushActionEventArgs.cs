namespace DigitalWM
{
    /// <summary>
    /// Handler for ShapeButton.PushAction, raised after every toggle with the new pushed state.
    /// </summary>
    public delegate void PushActionEventHandler(object sender, PushActionEventArgs arg);
}
