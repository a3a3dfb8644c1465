// Stand-in for Unity's UnityEngine.Events: UnityAction and UnityEvent (listeners added at run time).
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction();

public class UnityEvent
{
    readonly List<UnityAction> calls = new();
    public void AddListener(UnityAction call) => calls.Add(call);

    public void Invoke()
    {
        foreach (var call in calls.ToArray()) call();
    }
}
