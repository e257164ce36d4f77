/*
 * Creates or updates a CRM contact for a patient record, matched by an origin id built from the
 * integration prefix and the patient id. It looks up an existing contact, builds the contact
 * fields, then either updates that contact or creates a new one with added source and
 * assigned-user fields. Both paths then link the representative through the agent field when one
 * is configured, append the patient id, and return the contact id.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Models;
using PriteNix.ident.Models;


namespace PriteNix.bitrix24.Services
{
    public partial class Bitrix24ApiService : ICrmService
    {
        public async Task<int> UpsertPatientContactAsync(string accessToken, PatientRecord patientRecord, int representativeContactId, Bitrix24Integration integration, PatientContactStats? stats)
        {
            // For example, prefix "A" and patient id 42 give "A-42".
            string originId = integration.Prefix + "-" + patientRecord.Id;

            int existingContactId = await CheckContactAsync(accessToken, OriginIdField, originId);

            dynamic fields = await BuildContactFieldsAsync(patientRecord, integration, representativeContactId, stats);

            // A positive id means a contact matched; zero or less takes the create path.
            if (existingContactId > 0)
            {
                var dict = fields as Dictionary<string, object>;
                // Dropping the origin id field keeps the update from overwriting the stored value.
                dict.Remove(OriginIdField);
                await UpdateContactAsync(accessToken, existingContactId, dict as Dictionary<string, object>);
                
                if (!string.IsNullOrEmpty(integration.AgentFieldCode) && representativeContactId > 0)
                {
                    // The representative is written as "C_" plus its id, so 15 becomes "C_15".
                    await UpdateContactCrmFieldAsync(accessToken, existingContactId, integration.AgentFieldCode, "C_" + representativeContactId.ToString());
                }

                await AppendPatientIdAsync(accessToken, existingContactId, integration.Prefix, patientRecord.Id);
                return existingContactId;
            }
            else
            {
                // The origin id is added only when a prefix is configured.
                if (!string.IsNullOrEmpty(integration.Prefix))
                {
                    var dict = fields as Dictionary<string, object>;
                    if (dict != null)
                    {
                        dict[OriginIdField] = $"|{integration.Prefix}-{patientRecord.Id}|";
                    }
                }
                
                // The source id is added first, then the assigned user.
                dynamic newContactId = await CreateContactAsync(accessToken, 
                    AddAssignedByOnCreate(AddSourceIdOnCreate(fields), integration.ContactAssignedUserId));

                if (!string.IsNullOrEmpty(integration.AgentFieldCode) && representativeContactId > 0)
                {
                    await UpdateContactCrmFieldAsync(accessToken, newContactId, integration.AgentFieldCode, "C_" + representativeContactId.ToString());
                }

                await AppendPatientIdAsync(accessToken, newContactId, integration.Prefix, patientRecord.Id);
                // The new contact id is recorded against the patient id only on this create path.
                SetRepresentativeContactId(patientRecord.Id, newContactId);
                return newContactId;
            }
        }
    }
}
