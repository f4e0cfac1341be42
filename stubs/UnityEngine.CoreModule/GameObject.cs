// Stand-in for Unity's UnityEngine.CoreModule.dll: only the GameObject constructors that UnityInjector patches.
namespace UnityEngine
{
    public class GameObject
    {
        public string name;

        public GameObject()
        {
            name = "New Game Object";
        }

        public GameObject(string name)
        {
            this.name = name;
        }
    }
}
