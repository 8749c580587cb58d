/*
 * Declares the enumerations for packet kinds, payload protection and format, message categories,
 * window and pipe states and kinds of application. Every one starts at zero and counts up by one.
 */
namespace brarenex.pipe
{
    public enum PacketType
    {
        Req = 0,
        Send,
        Ack,
        Res,
        Registration
    }

    public enum Security
    {
        None = 0,
        Compressed = 1,
        Encrypted = 2,
        /// <summary>
        /// CompressedEncrypted is the other two options combined: Compressed (1) | Encrypted (2) =
        /// 3, so each option can be tested bit by bit.
        /// </summary>
        CompressedEncrypted = 3
    }

    public enum DataType
    {
        String = 0,
        Json,
        Xml,
        Byte
    }

    public enum Category
    {
        Setting = 0,
        Settingmode,
        Window,
        Program,
        License,
        Command,
        CommandDataInfo,
        Transfer,
        Log,
        Error,
        Warning,
        Info
    }

    public enum WindowState
    {
        Hide = 0,
        Show = 1,
        Minimize = 2,
        NoExist = 3
    }

    public enum AppCharacter
    {
        Setup = 0,
        Program,
        Setting,
        Service,
        Helper
    }

    public enum PipeState
    {
        Connected,
        Closed,
        WaitForConnection
    }
}
