// Stand-in for Unity's navigation (UnityEngine.AI): the walkable surface is the whole plane y = 0, one area (0); the agent holds its settings.
namespace UnityEngine.AI;

public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

public struct NavMeshHit
{
    public Vector3 position { get; set; }
}

public class NavMeshPath
{
    public Vector3[] corners { get; internal set; } = new Vector3[0];
    public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
}

public static class NavMesh
{
    public const int AllAreas = -1;

    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        bool ok = (areaMask & 1) != 0 && Mathf.Abs(sourcePosition.y) <= maxDistance;
        hit = ok ? new NavMeshHit { position = new Vector3(sourcePosition.x, 0, sourcePosition.z) } : default;
        return ok;
    }

    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
    {
        bool ok = (areaMask & 1) != 0;
        path.corners = ok ? new[] { new Vector3(sourcePosition.x, 0, sourcePosition.z), new Vector3(targetPosition.x, 0, targetPosition.z) } : new Vector3[0];
        path.status = ok ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
        return ok;
    }
}

public class NavMeshAgent : Behaviour
{
    public float speed { get; set; } = 3.5f;
    public float acceleration { get; set; } = 8;
    public float angularSpeed { get; set; } = 120;
    public float radius { get; set; } = 0.5f;
}
