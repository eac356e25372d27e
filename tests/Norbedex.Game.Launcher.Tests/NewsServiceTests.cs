/*
 * Runs NewsService against a one-shot HttpListener on a free loopback port that answers with a
 * serialized ResponseDto of two NewsDto items, then checks the parsed news item by item.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Norbedex.Game.Launcher.Services;
using NorbedexLibrary.ModelDtos;
using NorbedexLibrary.Utility;
using Xunit;

namespace Norbedex.Game.Launcher.Tests
{
    public class NewsServiceTests
    {
        [Fact]
        public async Task GetAllNewsAsync_ReturnsTheNewsOfTheApi()
        {
            var sent = new List<NewsDto>
            {
                new NewsDto { PublishDate = new DateTime(2026, 3, 1, 12, 0, 0), ImageUrl = "http://news.test/a.png" },
                new NewsDto { PublishDate = new DateTime(2026, 5, 2, 8, 30, 0), ImageUrl = "http://news.test/b.png" }
            };

            // A free loopback port for the news API
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            // Stopping the probe releases the port so the HttpListener below can bind it.
            probe.Stop();

            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Serves exactly one request in the background, so the service must make a single
            // call.
            var served = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                var body = context.Request.Url!.AbsolutePath == "/api/news"
                    ? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new ResponseDto { IsSuccess = true, Result = sent }))
                    : Array.Empty<byte>();
                // An empty body means a wrong path and gets a 404, which makes GetStringAsync
                // throw and fails the test.
                context.Response.StatusCode = body.Length > 0 ? 200 : 404;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            });

            // This global static is read on each call, so it must be set before GetAllNewsAsync
            // runs.
            SD.NewsAPIBase = $"http://127.0.0.1:{port}";
            var response = await new NewsService().GetAllNewsAsync();
            await served;

            // Read as MainWindow.LoadNews reads it
            Assert.NotNull(response);
            Assert.True(response!.IsSuccess);
            // Result comes back as a Newtonsoft token, and Convert.ToString yields its JSON text,
            // which is parsed again into typed items.
            var news = JsonConvert.DeserializeObject<List<NewsDto>>(Convert.ToString(response.Result!) ?? string.Empty);
            Assert.NotNull(news);
            Assert.Equal(sent.Count, news!.Count);
            for (var i = 0; i < sent.Count; i++)
            {
                Assert.Equal(sent[i].PublishDate, news[i].PublishDate);
                Assert.Equal(sent[i].ImageUrl, news[i].ImageUrl);
            }
        }
    }
}
