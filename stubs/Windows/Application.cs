// Stand-in for the host application's WPF Application and Dispatcher, only as far as Discovery
// uses them: Application.Current is never null, and Dispatcher.Invoke runs the callback on the
// calling thread.
using System;

namespace System.Windows
{
	internal class Application
	{
		public static Application Current { get; } = new Application();

		public Threading.Dispatcher Dispatcher { get; } = new Threading.Dispatcher();
	}
}

namespace System.Windows.Threading
{
	internal class Dispatcher
	{
		public void Invoke(Action callback)
		{
			callback();
		}
	}
}
