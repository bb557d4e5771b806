using System.Threading.Tasks;

namespace Lantedor.Threading.Tasks
{
   #region TaskEx<T>

   public static class TaskEx<T>
   {
      /// <summary>
      /// Returns a canceled Task of the given type T. The task will be initialized with a
      /// CancellationToken that has been itself canceled.
      /// </summary>
      public static readonly Task<T> CanceledTask;

      static TaskEx()
      {
         var tcs = new TaskCompletionSource<T>();
         tcs.SetCanceled();
         CanceledTask = tcs.Task;
      }
   }

   #endregion
}
