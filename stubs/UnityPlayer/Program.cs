// Stand-in for the Unity player executable: registers the blank Resources placeholders, then boots the game's
// [RuntimeInitializeOnLoadMethod]s and runs frames (reading input commands from stdin unless -batchmode) until Application.Quit.
namespace UnityPlayer
{
    static class Program
    {
        static int Main(string[] args)
        {
            Placeholders.Register();
            return UnityEngine.EngineLoop.Run(typeof(Hauntfall.HauntGame).Assembly, args);
        }
    }
}
