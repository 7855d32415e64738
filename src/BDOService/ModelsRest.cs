/*
 * Result shapes with no behavior. They cover waste code and waste process records with an optional
 * parentId, a NewKpoResult carrying a status, a message list and a response text, and a
 * StatusMsgResult holding a status, a message and a number.
 */
using System;
using System.Collections.Generic;

namespace BDOService
{
    class WasteCodeResult
    {
        public int wasteCodeId { get; set; }
        public DateTime dateCreated { get; set; }
        public string code { get; set; }
        public string description { get; set; }
        public bool isDangerous { get; set; }
        public bool deleted { get; set; }
        public int level { get; set; }
        public int? parentId { get; set; }
    }

    class WasteProcessResponse
    {
        public int wasteProcessId { get; set; }
        public string name { get; set; }
        public string codeName { get; set; }
        public DateTime dateCreated { get; set; }
        public int? parentId { get; set; }
    }

    class NewKpoResult
    {
        public bool status { get; set; }
        /// <summary>
        /// msg is a field rather than a property, and it starts as an empty list, so callers can
        /// add to it at once.
        /// </summary>
        public List<string> msg = new List<string>();
        public string newKpoResponse { get; set; }
        public bool cantBeDeleted { get; set; }
    }

    class StatusMsgResult
    {
        public bool status { get; set; }
        public string msg { get; set; }
        public int value { get; set; }
    }
}
