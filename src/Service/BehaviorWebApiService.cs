/*
 * Posts a user action as UTF-8 JSON to the behavior collector web API. It takes an HTTP client
 * from the token service and the base address from host configuration.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Client.BehaviorReporter.Interface;
using Client.Infrastructure.ServiceInterface;
using Microsoft.Practices.Prism.Events;
using Model.Behavior;
using Newtonsoft.Json;

namespace Client.BehaviorReporter.Service
{
    public class BehaviorWebApiService : IBehaviorWebApiService
    {
        private readonly IClientTokenService _clientTokenService;
        private readonly IHostConfigurationService _hostConfigurationService;

        public BehaviorWebApiService(IClientTokenService clientTokenService, IHostConfigurationService hostConfigurationService)
        {
            _clientTokenService = clientTokenService;
            _hostConfigurationService = hostConfigurationService;
        }

        public async Task Submit(MoocAction action)
        {
            // A new client is fetched and disposed on every call, so Submit keeps no HTTP state
            // between calls.
            using (HttpClient httpClient = _clientTokenService.GetHttpClient())
            {
                Uri uri = new Uri(_hostConfigurationService.UserBehaviorCollectorWebApiBase);
                string url = "ubrApi/Behavior/Record";
                string json = JsonConvert.SerializeObject(action);
                // Uri combination keeps the base path only if it ends in a slash: a base path of
                // /api/ gives /api/ubrApi/Behavior/Record, but /api gives /ubrApi/Behavior/Record.
                HttpResponseMessage response = await httpClient.PostAsync(new Uri(uri, url), new StringContent(json, Encoding.UTF8, "application/json"));
                // A non-success status throws HttpRequestException, which faults the returned
                // task.
                response.EnsureSuccessStatusCode();
            }
        }
    }
}
