/// <summary>
/// Defines <see cref="IRequestHandler" />
/// </summary>
internal interface IRequestHandler
{
    /// <summary>
    /// The Handle
    /// </summary>
    /// <param name="req">The req<see cref="IWebRequest"/></param>
    /// <returns>The <see cref="bool"/></returns>
    bool handle(IWebRequest req);
}
