/*
 * Stands in for the network in tests by passing each request to a delegate, so UpdateProtocol can
 * run against scripted answers. The synchronous constructor wraps the delegate's result in a
 * completed task. Text builds a plain-text response with a given status code, OK by default.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ZenmeTro.Tests;

/// <summary>
/// Answers each request from the request itself, in place of the network.
/// </summary>
internal sealed class Handler : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, Task<HttpResponseMessage>> answer;
    public Handler(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) { this.answer = answer; }
    public Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : this(request => Task.FromResult(answer(request))) { }
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) => answer(request);
    public static HttpResponseMessage Text(string body, HttpStatusCode code = HttpStatusCode.OK) => new(code) { Content = new StringContent(body) };
}
