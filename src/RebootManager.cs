using UnityEngine.SceneManagement;

namespace Elmetra
{
    public class RebootManager
    {
        public static RebootManager Instance {get;} = new RebootManager();

        // Restarts the game from its first scene.
        public void Reboot()
        {
            SceneManager.LoadScene(0);
        }
    }
}
