/*
 * Builds random strings from a chosen alphabet using a cryptographic random generator. Four
 * alphabets are offered as constants; easytoread drops I, O, i, j, l and o from simple.
 */
using System.Text;
using System.Security.Cryptography;

namespace Tools
{
    public class GeneratePassword
    {
        public const string simple = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        public const string easytoread = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghkmnpqrstuvwxyz0123456789";
        public const string complex = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!\"§$%&/()=?ßÜü*+'#ÄäÖö-_:.;,<>";
        public const string nerdy = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!\"§$%&/()=?ßÜü*+'#ÄäÖö-_:.;,<>°^´`²³{[]}\\~|";

        public static string GenerateRandomString(int length, string allowedChars = simple)
        {
            // A length of 0 gives an empty string; a negative length throws.
            char[] chars = new char[length];
            byte[] randomBytes = new byte[length];
            char[] allowedCharArray = allowedChars.ToCharArray();
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(randomBytes);
            }
            
            for (int pos = 0; pos < chars.Length; pos++)
            {

                // One random byte picks each character. With simple (62 characters), a byte of 200
                // gives 200 % 62 = 14, the letter 'O'. An empty alphabet throws
                // DivideByZeroException here.
                int allowedCharPosition = randomBytes[pos] % allowedCharArray.Length;

                //fill the current password character with the char the array offers at this position, the position is variable because we use the random number as position
                chars[pos] = allowedCharArray[allowedCharPosition];
            }

            return new string(chars);
        }
    }
}
