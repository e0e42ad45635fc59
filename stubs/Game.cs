// Stand-in for the game's own classes, which can't run here: the scene name, the edit data's characters
// and the parts of a character that SkinDoodle reads.
using System.Collections.Generic;
using UnityEngine;

public class Singleton<T> where T : class, new()
{
    private static T instance;
    public static T Instance => instance ?? (instance = new T());
}

public class ChaFileParameter { public string fullname; }
public class ChaFile { public ChaFileParameter parameter = new ChaFileParameter(); }

public class ChaInfo : MonoBehaviour
{
    public ChaFile chaFile = new ChaFile();
    public GameObject objBody, objHead;
}

public class ChaControl : ChaInfo { public bool visibleAll = true; }

namespace Manager
{
    public class Scene { public string LoadSceneName; }
}

namespace HEdit
{
    public class HEditData { public List<ChaControl> charas = new List<ChaControl>(); }
}
