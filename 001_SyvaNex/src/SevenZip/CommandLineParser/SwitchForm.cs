/*
 * Plain data holders for a command-line switch parser. SwitchResult records whether a switch was
 * found, its minus flag, trailing strings and a character index. CommandForm pairs an ID string
 * with a post-string flag.
 */
namespace SevenZip.CommandLineParser
{
    using System.Collections;

    public class SwitchResult
    {
        public bool ThereIs;
        public bool WithMinus;
        /// <summary>
        /// Each result starts with its own empty list, so results never share entries.
        /// </summary>
        public ArrayList PostStrings = new ArrayList();
        public int PostCharIndex;
        
        public SwitchResult()
        {
            ThereIs = false;
        }
    }

    public class CommandForm
    {
        public string IDString = "";
        public bool PostStringMode = false;

        public CommandForm(string idString, bool postStringMode)
        {
            IDString = idString;
            PostStringMode = postStringMode;
        }
    };

    class CommandSubCharsSet
    {
        public string Chars = "";
        public bool EmptyAllowed = false;
    }
}
