/*
 * Lists three ways a sail can be shown: normal, faded or hidden.
 */
namespace ZalraRia.Keel.Display
{
    public enum SailLook
    {
        Normal,
        Faded,
        Hidden,
    }
}
