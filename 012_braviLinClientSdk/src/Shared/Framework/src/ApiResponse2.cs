/*
 * Holds a command reply: the command, its parameters, a timestamp, status, result, and error code
 * and message.
 */
using System;

internal class ApiResponse2
{
    public string command { get; set; }

    public string[] parameters { get; set; }

    public DateTime timestamp { get; set; }

    public string status { get; set; }

    public string result { get; set; }

    public string errcode { get; set; }

    public string errmsg { get; set; }
}
