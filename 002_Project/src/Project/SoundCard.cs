/*
 * Holds one sound card's display name, identifier and whether it is the default card, as plain
 * get-and-set properties with empty and false defaults.
 */
namespace Project
{
    class SoundCard
    {
        private string uFriendlyName = "";
        private string uGUID = "";
        private bool uDefaultCard = false;

        public string FriendlyName
        {
            get { return uFriendlyName; }
            set { uFriendlyName = value; }
        }

        public string GUID
        {
            get { return uGUID; }
            set { uGUID = value; }
        }

        public bool DefaultCard
        {
            get { return uDefaultCard; }
            set { uDefaultCard = value; }
        }
    }
}
