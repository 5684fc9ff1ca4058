/*
 * Starts the Cocoa application by initializing AppKit and running its event loop.
 */
using AppKit;
using Foundation;

class Program {
	static void Main (string[] args)
	{
		NSApplication.Init ();
		NSApplication.Main (args);
	}
}
