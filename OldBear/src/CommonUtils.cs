/*
 * Starts an executable directly rather than through the shell, blocks until it exits and returns
 * its exit code.
 */
namespace OldBear
{
	using System.Diagnostics;

	public static class CommonUtils
	{
		/// <summary>
		///     运行一个程序（不经过shell），等待其结束
		/// </summary>
		/// <param name="fileName">程序路径</param>
		/// <param name="arguments">命令行参数</param>
		/// <returns>程序的退出码</returns>
		public static int RunProcess(string fileName, string arguments)
		{
			var startInfo = new ProcessStartInfo(fileName, arguments)
			{
				UseShellExecute = false
			};

			using (var process = Process.Start(startInfo))
			{
				process.WaitForExit();
				// ExitCode is only valid after WaitForExit has returned, so these two lines must
				// keep this order; the process handle is released when the using block ends.
				return process.ExitCode;
			}
		}
	}
}
