/*
 * Event data giving initialized, draw and resize handlers the OpenGL instance.
 */
using System;
using SharpGL;

internal sealed class OpenGLEventArgs : EventArgs
{
    private readonly OpenGL _openGL;

    public OpenGLEventArgs(OpenGL openGL)
    {
        _openGL = openGL;
    }

    public OpenGL OpenGL => _openGL;
}
