namespace DigitalWM
{
    /// <summary>
    /// Holds fourteen public bool, int, float and string fields, with no methods, constructor logic
    /// or validation.
    /// </summary>
    public class WmSet
    {
        public bool ww_u;
        public string ww_type;
        public bool wm_u;
        public int wm_a;
        public string wm_text;
        public string wm_font;
        public int wm_size;
        public string wm_s;
        public float X;
        public float Y;
        public bool wm_top;
        public bool lv1_u;
        public string lv1_p;
        public string lv1_text;
    }
}
