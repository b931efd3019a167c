/*
 * Reports whether a string is unfit as a file name: a control character, a character from the
 * fixed list, or a trailing space makes it so.
 */
namespace QuaraNo.Cms.FileStorage.Api.Extensions
{
    public static class CharacterExtension
    {
        public static string InvalidCharacters = "<>:\"/\\|?*\t\n\r";

        public static bool FilenameInvalidCharacters(this string value)
        {
            if (value == null)
            {
                throw new NullReferenceException();
            }

            foreach (char character in value)
            {
                if (char.IsControl(character))
                {
                    return true;
                }

                if (InvalidCharacters.Contains(character))
                {
                    return true;
                }
            }

            // A trailing space is rejected even when every other character is allowed, e.g. "a.txt
            // " returns true.
            if (value.EndsWith(" "))
            {
                return true;
            }

            return false;
        }
    }
}
