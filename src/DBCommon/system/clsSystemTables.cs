/*
 * Loads the description of one database object from the systemobjects table, and its visible
 * columns from systemcolumns, then builds SELECT statements from that metadata. The four-argument
 * constructor sets the object ID, language tag, security level and company code, then runs
 * InitObject and InitColumns in that order. Columns are kept only when status is 1 and their
 * security level does not exceed the user's, and they are ordered by grouptag then orderno. The
 * three SQL builders query systemcolumns again instead of reading Columns, add one select item per
 * row, and append the from clause.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Drawing;
namespace DbCommon
{
	/// <summary>
	/// Column types that InitColumns derives from the one-letter datatype code, and for dates and
	/// times from the length too.
	/// </summary>
	public enum CustomDataType
	{
		UnDefined,
		Numeric,
		String,
		Boolean,
		Image,
		Time,
		PeriodTime,
		LongDate,
		ShortDate
   };
	/// <summary>
	/// The parameterless constructor runs no queries, so Columns stays null and the names stay
	/// empty until the fields are set by hand.
	/// </summary>
	public class clsSystemObjects:clsDbCommon
	{
		public int ObjectID;
		public string ObjectName="";
		public string TableName="";
		public string BaseTable="";
		/// <summary>
		/// Stays null when the column query returns no dataset or no rows, so callers must check it
		/// before indexing.
		/// </summary>
		public clsSystemColumn[] Columns ;
		/// <summary>
		/// Used as a suffix for the object name column ("object" + tag) and as a prefix for the
		/// column name and group columns (tag + "Name", tag + "Group").
		/// </summary>
		public string LanguageTag;
		public string PK;
		public int UserSecurityLevel;
		/// <summary>
		/// Appended verbatim after "in", so it must already be a parenthesised list such as
		/// ('01','02').
		/// </summary>
		public string CompanyCode="";
		public bool HaveCompanyCode=false;


		public clsSystemObjects()
		{
		}
		/// <summary>
		/// The fields must be assigned before the two Init calls, because both build their queries
		/// from ObjectID, LanguageTag and UserSecurityLevel.
		/// </summary>
		public clsSystemObjects(int objID,string languageTag,int userSecurityLevel,string companyCode )
		{
			this.ObjectID=objID;
			this.LanguageTag=languageTag;
			this.UserSecurityLevel=userSecurityLevel;
            this.CompanyCode = companyCode;
			InitObject();
			InitColumns();
		}
		/// <summary>
		/// Reads only the first matching row; with no dataset or no rows it returns early and
		/// leaves every field at its default.
		/// </summary>
		protected void InitObject()
		{
			string strSql="select * from systemobjects where ID="+ObjectID.ToString();
			DataSet ds=GetCachedDataset(strSql);
			if(ds==null)
				return;
			if(ds.Tables[0].Rows.Count==0)
				return;
			ObjectName=ds.Tables[0].Rows[0]["object"+LanguageTag].ToString();
			TableName=ds.Tables[0].Rows[0]["tablename"].ToString();
			BaseTable=ds.Tables[0].Rows[0]["baseTable"].ToString();
   			PK=ds.Tables[0].Rows[0]["PK"].ToString();
			// The text is compared in lower case, so "True" gives true while "1" or an empty value
			// gives false.
			HaveCompanyCode=((ds.Tables[0].Rows[0]["HaveCompanyCode"].ToString().ToLower()=="true")?true:false);
		} 
		protected void InitColumns()
		{
			string strSql="select * from systemcolumns where objectid="+this.ObjectID.ToString()+" and status=1 and securitylevel<="+this.UserSecurityLevel.ToString()+" order by grouptag,orderno";
			DataSet ds=GetCachedDataset(strSql);
			if(ds==null)
				return;
			if(ds.Tables[0].Rows.Count >0)
			{
				// The array is sized to the row count, so Columns[i] matches row i in grouptag,
				// orderno order.
				Columns=new clsSystemColumn[ds.Tables[0].Rows.Count];
				for(int i=0;i<Columns.Length;i++)
				{
					clsSystemColumn column=new clsSystemColumn();
					column.ID   =Convert.ToInt32(ds.Tables[0].Rows[i]["ID"].ToString());
					column.columnName =ds.Tables[0].Rows[i]["columnName"].ToString();
					column.objectID=Convert.ToInt32(ds.Tables[0].Rows[i]["objectID"].ToString());
					column.groupTag=Convert.ToInt32(ds.Tables[0].Rows[i]["groupTag"].ToString());
					column.orderNO=Convert.ToInt32(ds.Tables[0].Rows[i]["orderNO"].ToString());
					// The code is upper-cased first, so "d" and "D" map alike; unknown codes
					// become UnDefined.
					switch(ds.Tables[0].Rows[i]["datatype"].ToString().ToUpper())
					{
						case "C":
							column.dataType=CustomDataType.String;
							break;
						case "D":
							// A date of length 10 is ShortDate and any other length is LongDate.
							// For example, 19 gives LongDate.
							if(Convert.ToInt32(ds.Tables[0].Rows[i]["length"].ToString())==10)
								column.dataType=CustomDataType.ShortDate;
							else
								column.dataType=CustomDataType.LongDate;
							break;
						case "B":
							column.dataType=CustomDataType.Boolean;
							break;
						case "N":
							column.dataType=CustomDataType.Numeric;
							break;
							
						case "T":
							// A time of length 5 is Time, as in hh:mm, and any other length is
							// PeriodTime.
							if(Convert.ToInt32(ds.Tables[0].Rows[i]["length"].ToString())==5)
								column.dataType=CustomDataType.Time;
							else
								column.dataType=CustomDataType.PeriodTime;
							break;
						default:
							column.dataType=CustomDataType.UnDefined;
							break;
					}
					column.length=Convert.ToInt32(ds.Tables[0].Rows[i]["length"].ToString());
					column.scale=Convert.ToInt32(ds.Tables[0].Rows[i]["scale"].ToString());
					// Text that bool.Parse rejects, such as "1" or an empty value, becomes false
					// here instead of throwing.
					column.canBeNull=isBool(ds.Tables[0].Rows[i]["canBeNull"].ToString())?bool.Parse(ds.Tables[0].Rows[i]["canBeNull"].ToString()):false;
					column.isFilterKey=isBool(ds.Tables[0].Rows[i]["isFilterKey"].ToString())?bool.Parse(ds.Tables[0].Rows[i]["isFilterKey"].ToString()):false;
					column.samplingString=ds.Tables[0].Rows[i]["samplingString"].ToString();
					column.securityLevel=Convert.ToInt32(ds.Tables[0].Rows[i]["securityLevel"].ToString());
					column.accessControl=isBool(ds.Tables[0].Rows[i]["accessControl"].ToString())?bool.Parse(ds.Tables[0].Rows[i]["accessControl"].ToString()):false;
					column.settled=isBool(ds.Tables[0].Rows[i]["settled"].ToString())?bool.Parse(ds.Tables[0].Rows[i]["settled"].ToString()):false;
					column.status=isBool(ds.Tables[0].Rows[i]["status"].ToString());
					column.isKey=isBool(ds.Tables[0].Rows[i]["isKey"].ToString())?bool.Parse(ds.Tables[0].Rows[i]["isKey"].ToString()):false;
					column.editable=isBool(ds.Tables[0].Rows[i]["editable"].ToString())?bool.Parse(ds.Tables[0].Rows[i]["editable"].ToString()):false;
					column.foreignKey=ds.Tables[0].Rows[i]["foreignKey"].ToString();
					column.foreignField=ds.Tables[0].Rows[i]["foreignField"].ToString();
					column.fieldAlias=ds.Tables[0].Rows[i]["fieldAlias"].ToString();
					column.foreignTable=ds.Tables[0].Rows[i]["foreignTable"].ToString();
					column.tableAlias=ds.Tables[0].Rows[i]["tableAlias"].ToString();
					column.parentKey=ds.Tables[0].Rows[i]["parentKey"].ToString();
					column.joinString=ds.Tables[0].Rows[i]["joinString"].ToString();
					// Prefixing "0" turns an empty typeID into 0, while "12" becomes "012" and
					// still parses as 12.
					column.typeID=Convert.ToInt32(string.Concat("0",ds.Tables[0].Rows[i]["typeID"].ToString()));
					column.rules=ds.Tables[0].Rows[i]["rules"].ToString();
					column.expression=ds.Tables[0].Rows[i]["expression"].ToString();

					// Square brackets are stripped, so "[Amount]" becomes Amount.
					column.Name=ds.Tables[0].Rows[i][LanguageTag+"Name"].ToString().Replace("[","").Replace("]","");
					column.Group=ds.Tables[0].Rows[i][LanguageTag+"Group"].ToString();

					// A missing or non-numeric width falls back to 300 instead of stopping the
					// load.
					try
					{
						column.GridColumnWidth=Convert.ToInt32(ds.Tables[0].Rows[i]["gridColumnwidth"].ToString()) ;
					}
					catch
					{
						column.GridColumnWidth=300;
					}
					this.Columns[i]=column;
				}
			}
		}
		/// <summary>
		/// Builds a select list whose aliases are the raw column names. A date column of length
		/// exactly 10 is converted with style 120, which gives yyyy-mm-dd in ten characters. A
		/// non-empty expression replaces the column itself. No joins are added here.
		/// </summary>
		public string GetReportSQL()
		{

			string strTable=" from "+TableName.ToString();
			string strSql="select * from systemcolumns where objectid="+this.ObjectID.ToString()+" and status=1 and securitylevel<="+this.UserSecurityLevel.ToString();
			strSql+=" order by grouptag,orderno";
			DataSet ds=new DataSet();
			ds=GetCachedDataset(strSql);
			if(ds==null)
				return null;
			else
				strSql="select ";
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                // This check repeats the filter already in the query, so every returned row passes
                // it.
                if (Convert.ToInt32(ds.Tables[0].Rows[i]["securitylevel"].ToString()) <= UserSecurityLevel)
                {
                    // Unlike InitColumns, the datatype is compared case-sensitively here, so only
                    // an upper-case "D" is converted.
                    if (ds.Tables[0].Rows[i]["datatype"].ToString() == "D" && ds.Tables[0].Rows[i]["length"].ToString() == "10")
                        strSql += "convert(nvarchar(10)," + ds.Tables[0].Rows[i]["columnname"].ToString() + ",120) as " + ds.Tables[0].Rows[i]["columnname"].ToString() + ",";
                    else
                        if (ds.Tables[0].Rows[i]["expression"].ToString() != "")
                            strSql += ds.Tables[0].Rows[i]["expression"].ToString() + " as " + ds.Tables[0].Rows[i]["columnname"].ToString() + ",";
                        else
                            strSql += ds.Tables[0].Rows[i]["columnname"].ToString() + " as " + ds.Tables[0].Rows[i]["columnname"].ToString() + ",";
                }
            }
			// Drops the comma left after the last select item before the from clause is appended.
			strSql = strSql.Substring(0, strSql.Length - 1);
			strSql += strTable;

			if (HaveCompanyCode && CompanyCode!="")
			{
				// With CompanyCode ('01'), the query ends in: from T where companycode in ('01').
				strSql += " where companycode in " + CompanyCode;
			}
			ds.Dispose();
			ds=null;
			return strSql;
		}
		/// <summary>
		/// 此方法用于从数据库列结构表中象sql语句中添加列名
		/// </summary>
		public string GenerateSelectClause()
		{
			// strTable grows by one left join for each foreign-key column. For example, table
			// alias d, foreign table dept and join string d.id=emp.deptid give " left join dept d
			// on d.id=emp.deptid".
			string strTable=" from "+TableName.ToString();
			string strSql="select * from systemcolumns where objectid="+this.ObjectID.ToString()+" and status=1 and securitylevel<="+this.UserSecurityLevel.ToString();
            strSql+=" order by grouptag,orderno";
			DataSet ds=new DataSet();
			ds=GetCachedDataset(strSql);
			if(ds==null)
				return null;
			else
				strSql="select ";
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt32(ds.Tables[0].Rows[i]["securitylevel"].ToString()) <= UserSecurityLevel)
                {
                    // A foreign-key column shows its expression, or the foreign field through its
                    // table alias. Either way it is aliased by the trimmed localized name.
                    if (ds.Tables[0].Rows[i]["foreignkey"].ToString() != "")
                    {
                        if (ds.Tables[0].Rows[i]["expression"].ToString() != "")
                            strSql += ds.Tables[0].Rows[i]["expression"].ToString() + " as " + ds.Tables[0].Rows[i][LanguageTag + "name"].ToString().Trim() + ",";
                        else
                            strSql += ds.Tables[0].Rows[i]["tableAlias"].ToString() + "." + ds.Tables[0].Rows[i]["foreignfield"].ToString() + " as " + ds.Tables[0].Rows[i][LanguageTag + "name"].ToString().Trim() + ",";
                        // The join is added for every foreign-key row, even when an expression
                        // replaces the foreign field in the select list.
                        strTable += " left join " + ds.Tables[0].Rows[i]["foreigntable"].ToString() + " " + ds.Tables[0].Rows[i]["tableAlias"].ToString() + " on " + ds.Tables[0].Rows[i]["joinString"].ToString();
                    }
                    else
                    {
                        if (ds.Tables[0].Rows[i]["datatype"].ToString() == "D")
                        {
                            // The metadata length sets the nvarchar width, so length 10 keeps only
                            // the date from style 120 while 19 keeps the time as well.
                            strSql += "convert(nvarchar(" + ds.Tables[0].Rows[i]["length"].ToString() + ")," + TableName + "." + ds.Tables[0].Rows[i]["columnname"].ToString() + ",120) as " + ds.Tables[0].Rows[i][LanguageTag + "name"].ToString().Trim() + ",";
                        }
                        else
                        {
                            if (ds.Tables[0].Rows[i]["expression"].ToString() != "")
                            {
                                strSql += ds.Tables[0].Rows[i]["expression"].ToString() + " as " + ds.Tables[0].Rows[i][LanguageTag + "name"].ToString().Trim() + ",";
                            }
                            else
                            {
                                // Own columns are qualified with TableName, so the same column
                                // name in a joined table cannot make the reference ambiguous.
                                strSql += TableName + "." + ds.Tables[0].Rows[i]["columnname"].ToString() + " as " + ds.Tables[0].Rows[i][LanguageTag + "name"].ToString().Trim() + ",";
                            }
                        }
                    }
                }
            }
			strSql = strSql.Substring(0, strSql.Length - 1);
			strSql += strTable;

			if (HaveCompanyCode && CompanyCode!="")
			{
				strSql += " where companycode in " + CompanyCode;
			}
			ds.Dispose();
			ds=null;
			return strSql;
		}
		/// <summary>
		/// A simpler variant of GenerateSelectClause with no joins, no expressions and no company
		/// filter. Every column comes from TableName under its localized alias.
		/// </summary>
		public string GenerateSelectClause1()
		{
			string strTable=" from "+TableName.ToString();
			string strSql="select * from systemcolumns where objectid="+this.ObjectID.ToString()+" and status=1 and securitylevel<="+this.UserSecurityLevel.ToString();
            strSql+=" order by grouptag,orderno";
			DataSet ds=new DataSet();
			ds=GetCachedDataset(strSql);
			if(ds==null)
				return null;
			else
				strSql="select ";
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt32(ds.Tables[0].Rows[i]["securitylevel"].ToString()) <= UserSecurityLevel)
                {
                    if (ds.Tables[0].Rows[i]["datatype"].ToString() == "D")
                    {
                        strSql += "convert(nvarchar(" + ds.Tables[0].Rows[i]["length"].ToString() + ")," + TableName + "." + ds.Tables[0].Rows[i]["columnname"].ToString() + ",120) as " + ds.Tables[0].Rows[i][LanguageTag + "name"].ToString().Trim() + ",";
                    }
                    else
                    {
                        strSql += TableName + "." + ds.Tables[0].Rows[i]["columnname"].ToString() + " as " + ds.Tables[0].Rows[i][LanguageTag + "name"].ToString().Trim() + ",";
                    }
                }
            }
			strSql = strSql.Substring(0, strSql.Length - 1);
			strSql += strTable;
			ds.Dispose();
			ds=null;
			return strSql;
		}
		/// <summary>
		/// Returns true only when bool.Parse accepts the text, that is "true" or "false" in any
		/// letter case. The parsed value itself is discarded.
		/// </summary>
		private bool isBool(string strBool)
		{
			try
			{
				bool.Parse(strBool);
				return true;
			}
			catch
			{
				return false;
			}
		}
	}
}
