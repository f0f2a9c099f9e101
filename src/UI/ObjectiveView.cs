/*
 * Display data for one objective line: its text and done, bonus or failed flags.
 */
namespace AlienGame.UI
{
    public struct ObjectiveView
    {
        public string text;
        public bool done;
        public bool bonus;
        public bool failed;
    }
}
