using System.Threading;

namespace Tinker.Kit
{
	/// <summary>
	/// Hands out the token that the tasks of one owner are started with.
	/// </summary>
	public class TaskCancellationSource
	{
		private readonly CancellationTokenSource source = new CancellationTokenSource();

		public CancellationToken Token
		{
			get { return source.Token; }
		}
	}
}
