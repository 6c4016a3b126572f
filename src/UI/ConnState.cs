/*
 * The three connection states the UI moves through: off, connecting, on.
 */
namespace FeiTi.UI
{
    public enum ConnState { Off, Connecting, On }
}
