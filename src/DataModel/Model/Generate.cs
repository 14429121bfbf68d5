/*
 * Holds the code generation switches of an entity: a nullable-types flag, one GenerationType per
 * generated member, and a linked TMEntity.
 */
using GalmeZo.DataModel.Common;

namespace GalmeZo.DataModel.Model
{

	public class Generate
	{

		public bool HasAnyEnabled
		{
			get
			{
				// Any nonzero GenerationType or a true NullableTypes counts as enabled; TMEntity
				// plays no part here.
				return NullableTypes || TableModule != 0 || PrePersist != 0 || PostPersist != 0 || ValidateDataTable != 0 || DataRowValidate != 0 || DataRowComplete != 0 || DynamicProperty != 0 || DynamicExpression != 0;
			}
		}

		public bool NullableTypes { get; set; }
		public GenerationType TableModule { get; set; }
		public GenerationType  PrePersist { get; set; }
		public GenerationType  PostPersist { get; set; }
		public GenerationType  ValidateDataTable { get; set; }
		public GenerationType  DataRowValidate { get; set; }
		public GenerationType  DataRowComplete { get; set; }
		public GenerationType  DynamicProperty { get; set; }
		public GenerationType  DynamicExpression { get; set; }
        public TMEntity TMEntity { get; set; }
    }
}
