/*
 * Declares the asynchronous CRM operations available to callers: a connection check, reads of
 * pipelines, stages and custom fields, and writes that create or update contacts, leads and deals
 * and add notes to leads. Every member takes the access token as an argument on each call, so the
 * contract itself holds no session state.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PriteNix.amocrm.Services
{
  public interface ICrmService
  {
    Task<bool> TestConnectionAsync(string accessToken);
    Task<List<object>> GetPipelinesAsync(string accessToken);
    Task<List<object>> GetStagesAsync(string accessToken, int pipelineId);
    Task<List<object>> GetStagesByPipelineAsync(string accessToken, int pipelineId);
    Task<List<object>> GetCustomFieldsAsync(string accessToken);
    Task<List<object>> GetDealCustomFieldsAsync(string accessToken);
    Task<List<object>> GetContactCustomFieldsAsync(string accessToken);
    Task<int> CreateContactAsync(string accessToken, object contactData);
    Task UpdateContactAsync(string accessToken, int contactId, object contactData);
    Task<int> CreateLeadAsync(string accessToken, object leadData);
    Task<int> CreateDealAsync(string accessToken, object dealData);
    Task UpdateLeadAsync(string accessToken, int leadId, object leadData);
    Task AddNoteToLeadAsync(string accessToken, int leadId, string note);
    /// <summary>
    /// The search is scoped by a pipeline id as well as by the query text.
    /// </summary>
    Task<List<object>> SearchLeadsByNameAsync(string accessToken, string query, int pipelineId);
  }
}
