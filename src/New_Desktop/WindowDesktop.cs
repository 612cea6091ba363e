namespace New_Desktop
{
    /// <summary>
    /// The type of UseIE._d; the program calls no member of it.
    /// </summary>
    public class WindowDesktop
    {
    }
}
