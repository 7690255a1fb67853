// Stand-in for Unity's UnityEvent (UnityEngine.Events), which GTFO's menu items raise on a press.
namespace UnityEngine.Events;

public class UnityEvent
{
    private Action _listeners;

    public void AddListener(Action call) => _listeners += call;

    public void Invoke() => _listeners?.Invoke();
}
