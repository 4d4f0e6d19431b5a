/*
 * Defines two search modes, text and hex, with Text equal to zero.
 */
namespace Be.Windows.Forms {
    public enum FindType {

        Text = 0,
        Hex

    }
}
