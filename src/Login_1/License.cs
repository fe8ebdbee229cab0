namespace DigitalWM.Login_1
{
    /// <summary>
    /// The signed part of a licence; ExpiredAt is a date that DateTime.Parse reads.
    /// </summary>
    public class License
    {
        public string ExpiredAt { get; set; }
    }
}
