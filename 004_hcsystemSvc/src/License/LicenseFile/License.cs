using System;
using System.Collections.Generic;

namespace hc_systemSvc.License.LicenseFile
{
    /// <summary>
    /// Ties a licence to one machine through Hardware; the Id defaults to Guid.Empty and both dates
    /// to DateTime.MinValue when unset.
    /// </summary>
    public class License
    {
        private Guid _id;
        private Hardware _hardware;
        private string _description;
        /// <summary>
        /// Starts true, so a License built without setting IsInvalid counts as invalid until
        /// something sets it to false.
        /// </summary>
        private bool _isInvalid = true;
        private string _licenseInfo;
        private List<LicenseProperty> _licensePropertyList;
        private DateTime _createdDate;
        private DateTime _updatedDate;



        public Guid Id { get => _id; set => _id = value; }
        public Hardware Hardware { get => _hardware; set => _hardware = value; }
        public string Description { get => _description; set => _description = value; }
        public bool IsInvalid { get => _isInvalid; set => _isInvalid = value; }
        public string LicenseInfo { get => _licenseInfo; set => _licenseInfo = value; }

        /// <summary>
        /// Stays null until assigned, so readers must handle a missing list as well as an empty
        /// one.
        /// </summary>
        public List<LicenseProperty> LicensePropertyList { get => _licensePropertyList; set => _licensePropertyList = value; }
        public DateTime CreatedDate { get => _createdDate; set => _createdDate = value; }
        public DateTime UpdatedDate { get => _updatedDate; set => _updatedDate = value; }
    }
}
