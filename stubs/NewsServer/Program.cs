// Stand-in for the game's news API, which is not in this repository: GET /api/news answers a ResponseDto
// whose Result is the news in news.json (read on each request), and wwwroot/ serves the news images.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using NorbedexLibrary.ModelDtos;

var app = WebApplication.Create(args);
app.UseStaticFiles();

app.MapGet("/api/news", () =>
{
    var json = File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "news.json"));
    var news = JsonSerializer.Deserialize<List<NewsDto>>(json, JsonSerializerOptions.Web);
    return Results.Ok(new ResponseDto { IsSuccess = true, Result = news });
});

app.Run();
