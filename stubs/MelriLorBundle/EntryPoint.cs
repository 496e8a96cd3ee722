/*
 * A plain stand-in for the product's bundle, which the launcher loads and which is not rebuilt
 * here. BackgroundInit reports each of the ProgressStageCount stages through ProgressCallback,
 * then, on the splash window's dispatcher, shows a plain window with what it was handed and closes
 * the splash.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelriLor
{
public static class EntryPoint
	{
	public static void BackgroundInit(Dictionary<string, object> args)
		{
		var progress = (Action<string, int>)args["ProgressCallback"];
		for(int stage = 1; stage <= (int)args["ProgressStageCount"]; stage++)
			progress(null, stage);

		var splash = (Window)args["Window"];
		splash.Dispatcher.Invoke(() =>
			{
			var text = "BaseDir: " + args["BaseDir"] + "\nInstallationJobFile: " + args["InstallationJobFile"] + "\nIsTemporaryDir: " + args["IsTemporaryDir"];
			new Window { Title = "CodeVROOM", Width = 500, Height = 200, Content = new TextBlock { Text = text } }.Show();
			splash.Close();
			});
		}
	}
}
