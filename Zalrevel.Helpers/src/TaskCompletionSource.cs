namespace Zalrevel.Helpers
{
    /// <summary>
    /// A completion source for a task that carries no result.
    /// </summary>
    public class TaskCompletionSource : System.Threading.Tasks.TaskCompletionSource<bool>
    {
        public bool TrySetCompleted() => TrySetResult(true);
    }
}
