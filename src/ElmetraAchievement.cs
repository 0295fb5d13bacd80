namespace Elmetra
{
    public class ElmetraAchievement
    {
        public bool     GDK;    // unlocked on Xbox
        public string   GDKId;  // its id on Xbox Live
    }
}
