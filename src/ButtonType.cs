/*
 * Lists three button kinds: Minimize, Maximization and Close.
 */
namespace DigitalWM
{
    public enum ButtonType { Minimize, Maximization, Close }
}
