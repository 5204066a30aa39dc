namespace Project
{
    /// <summary>
    /// Numbering starts at 0x01, so a zero or default value matches no role.
    /// </summary>
    public enum SkinColor : int
    {
        TextColor = 0x01,           // Color of text                    //
        BackColor = 0x02,           // Color of background              //
        BoxColor = 0x03,            // Color of box and picture         //
        MenuColor = 0x04,           // Color of text into menu          //
        MenuBackground = 0x05,      // Color of background into menu    //
        MenuDisabled = 0x06,        // Color of text into menu Disabled //
        CtrlColor = 0x07,           // Color of text into Button        //
        CtrlOver = 0x08,            // Color of text when over into Button  //
        CtrlHighlight = 0x09,       // Color of text when Highlight into Button     //
        CtrlDisabled = 0x0A         // Color of text when Disabled into Button      //
    }
    /// <summary>
    /// Same numbers as WasapiThreadQuery, so a value passes between them by cast.
    /// </summary>
    public enum PlayerFlags : int
    {
        PLAY = 0x00,
        STOP = 0x01,
        PAUSE = 0x02
    }
}
