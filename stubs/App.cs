using System;
using System.IO;
using System.Reflection;

// Stand-in for the application ElleTor.exe: records that it was started, with its arguments
// and its folder, in started.txt beside it, and prints the same line.
static class App {
	static void Main(string[] args) {
		string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		string line = String.Join(" ", args) + "\t" + folder;
		File.AppendAllText(Path.Combine(folder, "started.txt"), line + Environment.NewLine);
		Console.WriteLine(line);
	}
}
