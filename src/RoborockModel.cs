/*
 * Holds one model's catalogue entry: code, display name, family and two feature flags. Outside
 * code reads it only through getters, while the internal setters let code in the same assembly
 * fill it in.
 */
namespace SOLNOTEC.Devices {
    public class RoborockModel
    {
        public RoborockModel()
        {
        }
        string _code = string.Empty;
        public string code { get { return this._code; } }
        internal void setCode(string value) { this._code = value; }
		string _name = string.Empty;
        public string name { get { return this._name; } }
        internal void setName(string value) { this._name = value; }
		string _family = string.Empty;
        public string family { get { return this._family; } }
        internal void setFamily(string value) { this._family = value; }
		bool _hasMaxPlus;
        public bool hasMaxPlus { get { return this._hasMaxPlus; } }
        internal void setMaxPlus(bool value) { this._hasMaxPlus = value; }
		bool _hasMopOnly;
        public bool hasMopOnly { get { return this._hasMopOnly; } }
        internal void setMopOnly(bool value) { this._hasMopOnly = value; }


        /// <summary>
        /// Example: name "X", code "c1" and family "f1" print as X (c1 -- f1).
        /// </summary>
        public override string ToString() {
            return this.name + " (" + this.code + " -- " + this.family + ")";
        }
    }
}
