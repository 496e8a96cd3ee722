/*
 * Event data carrying a status message plus success and cancellation flags.
 */
using System;

public class StatusEventArgs : EventArgs
	{
	public string Message;
	public bool IsSuccess;
	public bool IsCancelled;

	public StatusEventArgs()
		{
		}
	}
