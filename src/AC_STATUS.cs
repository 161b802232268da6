namespace MimeNix
{
    /// <summary>
    /// The game's status in the graphics page; the reader logs while AC_LIVE and closes the log at
    /// AC_OFF.
    /// </summary>
    enum AC_STATUS
    {
        AC_OFF = 0,
        AC_LIVE = 2
    }
}
