// Stands in for Android.Gms.Tasks.Task (a Google Play services result) and
// Android.Gms.Extensions.TasksExtensions.AsAsync<T>() that awaits it.
namespace Android.Gms.Tasks
{
    public class Task : Java.Lang.Object
    {
        internal Task(System.Threading.Tasks.Task<Java.Lang.Object> work)
        {
            Work = work;
        }

        internal System.Threading.Tasks.Task<Java.Lang.Object> Work { get; }
    }
}

namespace Android.Gms.Extensions
{
    public static class TasksExtensions
    {
        public static async System.Threading.Tasks.Task<TResult> AsAsync<TResult>(this Android.Gms.Tasks.Task task)
            where TResult : Java.Lang.Object
        {
            if (task == null)
                throw new System.ArgumentNullException(nameof(task));
            return (TResult)await task.Work.ConfigureAwait(false);
        }
    }
}
