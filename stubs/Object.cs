// Stand-in for Unity's engine: the base class of every asset.
namespace UnityEngine
{
    public class Object
    {
    }
}
