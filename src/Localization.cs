/*
 * Returns text unchanged, and formats it with string.Format when arguments are given. Placeholders
 * follow composite format rules, so Translate("{0} of {1}", 2, 5) gives "2 of 5", while a stray
 * brace in the text throws FormatException.
 */
namespace LaunchPortal
{
    public class Localization
    {

        public static string Translate(string text)
        {
            return text; 
        }

        public static string Translate(string format, object arg0)
        {
            return string.Format(Translate(format), arg0);
        }

        public static string Translate(string format, object arg0, object arg1)
        {
            return string.Format(Translate(format), arg0, arg1);
        }

        public static string Translate(string format, object arg0, object arg1, object arg2)
        {
            return string.Format(Translate(format), arg0, arg1, arg2);
        }

        public static string Translate(string format, object arg0, object arg1, object arg2, object arg3)
        {
            return string.Format(Translate(format), arg0, arg1, arg2, arg3);
        }
        public static string Translate(string format, params object[] args)
        {
            return string.Format(Translate(format), args);
        }
    }
}
