namespace VelraTro.Model
{
    /// <summary>
    /// Whether something exists, with the message that fits.
    /// </summary>
    public class Exists
    {
        public bool Value { get; set; }

        public string Message { get; set; }

        public static Exists Get(bool exists, string existsMessage, string notExistsMessage)
        {
            // Message follows Value: true takes existsMessage, false takes notExistsMessage.
            return new Exists { Value = exists, Message = exists ? existsMessage : notExistsMessage };
        }
    }
}
