/*
 * Fetches news with one GET to SD.NewsAPIBase plus /api/news and parses the JSON body into a
 * ResponseDto.
 */
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading.Tasks;
using Norbedex.Game.Launcher.Services.IServices;
using NorbedexLibrary.ModelDtos;
using NorbedexLibrary.Utility;

namespace Norbedex.Game.Launcher.Services
{
    public class NewsService : INewsService
    {
        // static HttpClient
        private static readonly HttpClient http = new HttpClient();

        // GET {NewsAPIBase}/api/news; failures are left to the caller
        public async Task<ResponseDto?> GetAllNewsAsync()
        {
            var json = await http.GetStringAsync($"{SD.NewsAPIBase}/api/news");
            // Result is typed object, so the news arrives as a JSON token rather than typed
            // NewsDto items.
            return JsonConvert.DeserializeObject<ResponseDto>(json);
        }
    }
}
