/*
 * Stands in for the HTTP transport under an HttpClient. Each request is recorded with its body in
 * Sent, then answered by the first route whose pattern occurs anywhere in the text "METHOD url".
 * Because On puts new routes at the front, a test can register the same pattern again to change
 * the answer mid-test. A request that no route matches gets 404.
 */
using System.Net;
using System.Text;

namespace Telmera.CheckIn.Tests;

/// <summary>The HTTP transport faked: answers each request from a route table and records what was sent.</summary>
public sealed class FakeTelmera : HttpMessageHandler
{
    private readonly List<(string Match, Func<HttpRequestMessage, HttpResponseMessage> Answer)> _routes = new();

    public List<(HttpRequestMessage Request, string Body)> Sent { get; } = new();

    /// <summary>Answers requests whose "METHOD url" contains <paramref name="match"/>; later routes win.</summary>
    public FakeTelmera On(string match, Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        _routes.Insert(0, (match, answer));
        return this;
    }

    public FakeTelmera On(string match, string json, HttpStatusCode status = HttpStatusCode.OK)
        => On(match, _ => Json(json, status));

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Uses the same substring test as routing, so "auth" picks the bodies of every request whose
    /// method or URL contains it.
    /// </summary>
    public IEnumerable<string> SentTo(string match) => Sent.Where(s => Describe(s.Request).Contains(match)).Select(s => s.Body);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is captured as text here so tests can search it later through SentTo. A request
        // without content is recorded with an empty body.
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        // Locked because requests may be sent from several threads at once.
        lock (Sent) Sent.Add((request, body));
        var route = _routes.FirstOrDefault(r => Describe(request).Contains(r.Match));
        // With no match, FirstOrDefault yields a default tuple whose Answer is null, which gives
        // the 404. An answer that throws passes its exception to the HttpClient caller, which is
        // how tests act out a refused connection or a timeout.
        return route.Answer?.Invoke(request) ?? new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    private static string Describe(HttpRequestMessage request) => $"{request.Method} {request.RequestUri}";
}
