/*
 * GetActiveDomainAsync queries the Firestore Domains collection for documents whose IsActive is
 * true. It maps the first match into FireStoreDomainModel, or returns null when there is no match.
 */
using System;
using Android.Gms.Extensions;
using Firebase.Firestore;

namespace DralaRel.Services.Implementations
{
    public class FirebaseService
    {
        private readonly FirebaseFirestore _firestore;
           
        public FirebaseService()
        {
            _firestore = FirebaseFirestore.Instance;
        }
        public async Task<FireStoreDomainModel> GetActiveDomainAsync()
        {
           
            var querySnapshot = await _firestore
                .Collection("Domains")
                .WhereEqualTo("IsActive", true)
                .Get().AsAsync<QuerySnapshot>();

            if (querySnapshot != null && querySnapshot.Documents.Count > 0)
            {
                // With several active domains only the first returned document is used. Missing
                // Name or DomainUrl fields become null, and a missing IsActive becomes false.
                var domainData = querySnapshot.Documents[0].Data;
                return new FireStoreDomainModel
                {
                    Name = domainData.ContainsKey("Name") ? domainData["Name"].ToString() : null,
                    DomainUrl = domainData.ContainsKey("DomainUrl") ? domainData["DomainUrl"].ToString() : null,
                    IsActive = domainData.ContainsKey("IsActive") ? bool.Parse(domainData["IsActive"].ToString()) : false,
                };
            }

            return null;
        }
    }
    
    public class FireStoreDomainModel
    {
        public string? Name { get; set; }
        public string? DomainUrl { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// The date fields are not set by GetActiveDomainAsync.
        /// </summary>
        public DateTime? CreatedDate { get; set; }
        public DateTime? UpdatedDate { get; set; }
    }
}
