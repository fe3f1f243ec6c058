// Stand-in for the Ares engine's keyboard codes: the key codes that HandleKeyPress receives are
// keyboard scan codes, so Keyboard.KeyCode and Scancodes name the same numbers.
namespace AresInterop.Inputs
{
    public static class Keyboard
    {
        public enum KeyCode
        {
            KC_ESCAPE = 0x01, KC_1 = 0x02, KC_9 = 0x0A, KC_0 = 0x0B, KC_BACK = 0x0E, KC_E = 0x12,
            KC_2 = 0x03, KC_3 = 0x04, KC_4 = 0x05, KC_5 = 0x06, KC_6 = 0x07, KC_7 = 0x08, KC_8 = 0x09,
            KC_RETURN = 0x1C, KC_A = 0x1E, KC_D = 0x20, KC_F = 0x21, KC_C = 0x2E, KC_B = 0x30,
        }
    }
}

namespace AresInterop
{
    public enum Scancodes
    {
        SC_ESCAPE = 0x01, SC_W = 0x11, SC_E = 0x12, SC_T = 0x14, SC_I = 0x17, SC_P = 0x19,
        SC_S = 0x1F, SC_D = 0x20, SC_H = 0x23, SC_K = 0x25, SC_L = 0x26, SC_X = 0x2D, SC_C = 0x2E,
        SC_N = 0x31, SC_SPACE = 0x39, SC_LEFTARROW = 0xCB, SC_RIGHTARROW = 0xCD,
    }
}
