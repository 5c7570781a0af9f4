namespace AlbeDor.Drawing
{
    /// <summary>
    /// 虚拟键码（与 KeyEventRuntime.KeyCode 比较）。
    /// </summary>
    public enum KeyCode
    {
        VK_BACK = 8,
        VK_RETURN = 13,
        VK_SPACE = 32,
        VK_LEFT = 37,
        VK_UP = 38,
        VK_RIGHT = 39,
        VK_DOWN = 40,
        VK_DELETE = 46,
        VK_9 = 57,
        VK_A = 65,
        VK_Z = 90,
        VK_F1 = 112,
        VK_F8 = 119,
        VK_F9 = 120,
        VK_F12 = 123,
        VK_OEM_1 = 186,
        VK_OEM_3 = 192,
        VK_OEM_4 = 219,
        VK_OEM_7 = 222,
    }
}
