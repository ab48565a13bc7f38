/*
 * Wraps a list of rows and a last page number, named data and last_page when serialized by
 * Newtonsoft, plus an error text.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lambda.DbTools.Models
{
    public class TabulatorDto<T>
    {
        [JsonProperty("data")]
        public List<T> Data { get; set; }

        [JsonProperty("last_page")]
        public int LastPage { get; set; }

        public string Error { get; set; } = null;
    }
}
