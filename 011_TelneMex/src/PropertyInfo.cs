namespace TelneMex {
    /// <summary>
    /// One property of a registered type as announced to the server in TypeInfo.
    /// </summary>
    public class PropertyInfo {
        public string name;
        public string typeName;
        public AggregateType aggregateType;

        public PropertyInfo(string name, string typeName, AggregateType aggregateType) {
            this.name = name;
            this.typeName = typeName;
            this.aggregateType = aggregateType;
        }
    }
}
