using System;
using System.Linq;
using Microsoft.SharePoint.Taxonomy;
using System.Data.SqlClient;
using System.Collections.Generic;
using Grasp.ServiceLibrary.Data;

namespace Grasp.ServiceLibrary.Tools
{

    public class GraspTermStore
    {

        /// <summary>
        /// 
        /// Tokenises the given substring using the given tokenizer,
        /// then returns all terms, where for each of those tokens a label exists that
        /// contains this token.
        /// The lookup are performed by direct database queries, making this function quite fast.
        /// 
        /// </summary>
        /// <param name="termStore">The termstore against which the query should be performed.</param>
        /// <param name="substring">The string containing search words.</param>
        /// <param name="lcid">A valid LCID of the language of the labels `substring` is composed of.</param>
        /// <param name="defaultOnly">Whether only default labels should be looked up.</param>
        /// <returns>A list containing those terms matching the criterion.</returns>
        public static List<Term> GetTerms(TermStore termStore, string substring, uint lcid, bool defaultOnly)
        {
            return GraspTermStore.GetTerms(termStore, substring, lcid, defaultOnly, -1, new WhiteSpaceTokenizer());
        }

        /// <summary>
        /// 
        /// Tokenises the given substring using the given tokenizer,
        /// then returns all terms, where for each of those tokens a label exists that
        /// contains this token.
        /// The lookup are performed by direct database queries, making this function quite fast.
        /// 
        /// </summary>
        /// <param name="termStore">The termstore against which the query should be performed.</param>
        /// <param name="substring">The string containing search words.</param>
        /// <param name="lcid">A valid LCID of the language of the labels `substring` is composed of.</param>
        /// <param name="defaultOnly">Whether only default labels should be looked up.</param>
        /// <param name="limit">Upper bound on the amount of terms retrieved. Can be used for optimization.</param>
        /// <returns>A list containing those terms matching the criterion.</returns>
        public static List<Term> GetTerms(TermStore termStore, string substring, uint lcid, bool defaultOnly, int limit)
        {
            return GraspTermStore.GetTerms(termStore, substring, lcid, defaultOnly, limit, new WhiteSpaceTokenizer());
        }

        /// <summary>
        /// 
        /// Tokenises the given substring using the given tokenizer,
        /// then returns all terms, where for each of those tokens a label exists that
        /// contains this token.
        /// The lookup are performed by direct database queries, making this function quite fast.
        /// 
        /// </summary>
        /// <param name="termStore">The termstore against which the query should be performed.</param>
        /// <param name="substring">The string containing search words.</param>
        /// <param name="lcid">A valid LCID of the language of the labels `substring` is composed of.</param>
        /// <param name="defaultOnly">Whether only default labels should be looked up.</param>
        /// <param name="limit">Upper bound on the amount of terms retrieved. Can be used for optimization.</param>
        /// <param name="tokenizer">A tokenizer to tokenise the substring. Default tokenizer is WhiteSpaceTokenizer.</param>
        /// <returns>A list containing those terms matching the criterion.</returns>
        public static List<Term> GetTerms(TermStore termStore, string substring, uint lcid, bool defaultOnly, int limit, Tokenizer tokenizer)
        {

            //new term collection for the results:
            List<Term> result = new List<Term>();

            //check relation of termstores to metadata databases:
            List<Microsoft.SharePoint.Administration.SPDatabase> dbs = DBTools.getMetadataDatabases(termStore.Name);
            // The first metadata database returned is used. An empty list throws here, unlike the
            // synonym and usage helpers, which check Count first.
            Microsoft.SharePoint.Administration.SPDatabase db = dbs[0];
            

            using (SqlConnection conn = new SqlConnection(db.DatabaseConnectionString))
            {
                //build sheer sql command via loop:
                string where = "";

                // The token sequence is enumerated twice, once to build the WHERE text and once to
                // add parameters. The tokenizer must return the same tokens in the same order both
                // times, or @searchtermN names would not match. A string without tokens searches
                // for nothing, and no term is returned.
                IEnumerable<string> tokens = tokenizer.tokenize(substring);
                int i = 0;
                foreach (string token in tokens)
                {
                    if (i > 0)
                    {
                        where += " AND ";
                    }
                    where += "upper(l.Label) LIKE upper(@searchterm" + i + ")";
                    ++i;
                }
                if (i == 0) return result;

                // Placeholders: {0} is the ANDed token conditions, {1} is the optional
                // default-label filter, and {2} is the TOP clause. The limit is inlined as a
                // number because TOP is not given as a parameter here. A limit of -1 or lower
                // means no cap. A limit of 0 gives "TOP 0", which returns no rows.
                string sql = String.Format(
                        @"SELECT {2} t.UniqueId FROM dbo.ECMTermLabel l 
JOIN dbo.ECMTerm t ON l.TermId = t.Id {1} AND l.LCID = @lcid
WHERE {0}",
                        where,
                        defaultOnly ? "AND l.IsDefault = @isDefault" : "",
                        (limit > -1 ? "TOP " + limit : "")
                    );

                //create the SQL command object used for execution:
                SqlCommand command = new SqlCommand(sql, conn);

                i = 0;
                foreach (string token in tokens)
                {
                    SqlParameter par = new SqlParameter("@searchterm" + i, System.Data.SqlDbType.NVarChar);
                    // The token is wrapped in % for a contains match. Any %, _ or [ inside the
                    // token is still read as a LIKE wildcard.
                    par.Value = "%" + token + "%";

                    command.Parameters.Add(par);

                    i++;
                }

                SqlParameter lcidPar = new SqlParameter("@lcid", System.Data.SqlDbType.Int);
                lcidPar.Value = lcid;
                command.Parameters.Add(lcidPar);

                SqlParameter defPar = new SqlParameter("@isDefault", System.Data.SqlDbType.Bit);
                defPar.Value = defaultOnly;
                // @isDefault is added only when the SQL text refers to it. An unused parameter is
                // harmless, but a missing one would make the query fail.
                if (defaultOnly) command.Parameters.Add(defPar);

                conn.Open();

                //execute sql command:
                SqlDataReader dreader = command.ExecuteReader();

                while(dreader.Read())
                {
                    Guid termId = (Guid)dreader.GetValue(0);
                    // A GUID found in the database that the store cannot resolve, for example one
                    // not yet visible or already deleted, is skipped and not returned as null.
                    Term term = termStore.GetTerm(termId);
                    if (term != null)
                    {
                        result.Add(term);
                    }
                }

                conn.Close();

                return result;
            }
        }

        /// <summary>
        /// 
        /// Tokenises the given substring using the given tokenizer,
        /// then returns all terms, where for each of those tokens a label exists that
        /// contains this token.
        /// The lookup are performed by direct database queries, making this function quite fast.
        /// 
        /// </summary>
        /// <param name="group">The group to search through.</param>
        /// <param name="substring">The string containing search words.</param>
        /// <param name="lcid">A valid LCID of the language of the labels `substring` is composed of.</param>
        /// <param name="defaultOnly">Whether only default labels should be looked up.</param> 
        /// <returns>A list containing those terms matching the criterion.</returns>
        public static List<Term> GetTerms(Group group, string substring, uint lcid, bool defaultOnly)
        {
            return GraspTermStore.GetTerms(group, substring, lcid, defaultOnly, -1, new WhiteSpaceTokenizer());
        }

        /// <summary>
        /// 
        /// Tokenises the given substring using the given tokenizer,
        /// then returns all terms, where for each of those tokens a label exists that
        /// contains this token.
        /// The lookup are performed by direct database queries, making this function quite fast.
        /// 
        /// </summary>
        /// <param name="group">The group to search through.</param>
        /// <param name="substring">The string containing search words.</param>
        /// <param name="lcid">A valid LCID of the language of the labels `substring` is composed of.</param>
        /// <param name="defaultOnly">Whether only default labels should be looked up.</param>
        /// <param name="limit">Upper bound on the amount of terms retrieved. Can be used for optimization.</param>
        /// <returns>A list containing those terms matching the criterion.</returns>
        public static List<Term> GetTerms(Group group, string substring, uint lcid, bool defaultOnly, int limit)
        {
            return GraspTermStore.GetTerms(group, substring, lcid, defaultOnly, limit, new WhiteSpaceTokenizer());
        }

        /// <summary>
        /// 
        /// Tokenises the given substring using the given tokenizer,
        /// then returns all terms, where for each of those tokens a label exists that
        /// contains this token.
        /// The lookup are performed by direct database queries, making this function quite fast.
        /// 
        /// </summary>
        /// <param name="group">The group to search through.</param>
        /// <param name="substring">The string containing search words.</param>
        /// <param name="lcid">A valid LCID of the language of the labels `substring` is composed of.</param>
        /// <param name="defaultOnly">Whether only default labels should be looked up.</param>
        /// <param name="limit">Upper bound on the amount of terms retrieved. Can be used for optimization.</param>
        /// <param name="tokenizer">A tokenizer to tokenise the substring. Default tokenizer is WhiteSpaceTokenizer.</param>
        /// <returns>A list containing those terms matching the criterion.</returns>
        public static List<Term> GetTerms(Group group, string substring, uint lcid, bool defaultOnly, int limit, Tokenizer tokenizer)
        {
            //build the where clause:
            int i = 0;
            string groupWhere = "";
            // One OR condition is built per term set of the group. A group with no term sets has
            // no terms, and no query is made.
            foreach (TermSet ts in group.TermSets)
            {
                if (i > 0)
                {
                    groupWhere += " OR ";
                }
                groupWhere += "UniqueId = @termsetId" + i;
                ++i;
            }
            if (i == 0) return new List<Term>();

            //new term collection for the results:
            List<Term> result = new List<Term>();

            //check relation of termstores to metadata databases:
            List<Microsoft.SharePoint.Administration.SPDatabase> dbs = DBTools.getMetadataDatabases(group.TermStore.Name);
            Microsoft.SharePoint.Administration.SPDatabase db = dbs[0];


            using (SqlConnection conn = new SqlConnection(db.DatabaseConnectionString))
            {
                string searchWhere = "";

                IEnumerable<string> tokens = tokenizer.tokenize(substring);
                i = 0;
                foreach (string token in tokens)
                {
                    if (i > 0)
                    {
                        searchWhere += " AND ";
                    }
                    searchWhere += "upper(l.Label) LIKE upper(@searchterm" + i + ")";
                    ++i;
                }
                if (i == 0) return result;

                string sql = String.Format(
                        @"SELECT {2} t.UniqueId FROM dbo.ECMTermLabel l 
JOIN dbo.ECMTerm t ON l.TermId = t.Id {1} AND l.LCID = @lcid
JOIN dbo.ECMTermSetMembership m ON l.TermId = m.TermId AND m.TermSetId IN (SELECT Id FROM dbo.ECMTermSet WHERE {3}) 
WHERE {0}",
                        searchWhere,
                        defaultOnly ? "AND l.IsDefault = @isDefault" : "",
                        (limit > -1 ? "TOP " + limit : ""),
                        groupWhere
                    );

                //create the SQL command object used for execution:
                SqlCommand command = new SqlCommand(sql, conn);

                i = 0;
                foreach (string token in tokens)
                {
                    SqlParameter par = new SqlParameter("@searchterm" + i, System.Data.SqlDbType.NVarChar);
                    par.Value = "%" + token + "%";

                    command.Parameters.Add(par);

                    i++;
                }

                SqlParameter lcidPar = new SqlParameter("@lcid", System.Data.SqlDbType.Int);
                lcidPar.Value = lcid;
                command.Parameters.Add(lcidPar);

                SqlParameter defPar = new SqlParameter("@isDefault", System.Data.SqlDbType.Bit);
                defPar.Value = defaultOnly;
                if (defaultOnly) command.Parameters.Add(defPar);

                // The @termsetIdN names here must be made in the same order and count as in
                // groupWhere. Both loops walk group.TermSets and restart i at 0.
                i = 0;
                foreach (TermSet ts in group.TermSets)
                {
                    SqlParameter termsetPar = new SqlParameter("@termsetId" + i, System.Data.SqlDbType.UniqueIdentifier);
                    termsetPar.Value = ts.Id;
                    command.Parameters.Add(termsetPar);
                    i++;
                }

                conn.Open();

                //execute sql command:
                SqlDataReader dreader = command.ExecuteReader();

                while (dreader.Read())
                {
                    Guid termId = (Guid)dreader.GetValue(0);
                    Term term = group.TermStore.GetTerm(termId);
                    if (term != null)
                    {
                        result.Add(term);
                    }
                }

                conn.Close();

                return result;
            }
        }

        /// <summary>
        /// 
        /// Tokenises the given substring using the given tokenizer,
        /// then returns all terms, where for each of those tokens a label exists that
        /// contains this token.
        /// The lookup are performed by direct database queries, making this function quite fast.
        /// 
        /// </summary>
        /// <param name="termset">The termset against which the query should be performed.</param>
        /// <param name="substring">The string containing search words.</param>
        /// <param name="lcid">A valid LCID of the language of the labels `substring` is composed of.</param>
        /// <param name="defaultOnly">Whether only default labels should be looked up.</param>
        /// <returns>A list containing those terms matching the criterion.</returns>
        public static List<Term> GetTerms(TermSet termset, string substring, uint lcid, bool defaultOnly)
        {
            return GraspTermStore.GetTerms(termset, substring, lcid, defaultOnly, -1, new WhiteSpaceTokenizer());
        }

        /// <summary>
        /// 
        /// Tokenises the given substring using the given tokenizer,
        /// then returns all terms, where for each of those tokens a label exists that
        /// contains this token.
        /// The lookup are performed by direct database queries, making this function quite fast.
        /// 
        /// </summary>
        /// <param name="termset">The termset against which the query should be performed.</param>
        /// <param name="substring">The string containing search words.</param>
        /// <param name="lcid">A valid LCID of the language of the labels `substring` is composed of.</param>
        /// <param name="defaultOnly">Whether only default labels should be looked up.</param>
        /// <param name="limit">Upper bound on the amount of terms retrieved. Can be used for optimization.</param>
        /// <returns>A list containing those terms matching the criterion.</returns>
        public static List<Term> GetTerms(TermSet termset, string substring, uint lcid, bool defaultOnly, int limit)
        {
            return GraspTermStore.GetTerms(termset, substring, lcid, defaultOnly, limit, new WhiteSpaceTokenizer());
        }

        /// <summary>
        /// 
        /// Tokenises the given substring using the given tokenizer,
        /// then returns all terms, where for each of those tokens a label exists that
        /// contains this token.
        /// The lookup are performed by direct database queries, making this function quite fast.
        /// 
        /// </summary>
        /// <param name="termset">The termset against which the query should be performed.</param>
        /// <param name="substring">The string containing search words.</param>
        /// <param name="lcid">A valid LCID of the language of the labels `substring` is composed of.</param>
        /// <param name="defaultOnly">Whether only default labels should be looked up.</param>
        /// <param name="limit">Upper bound on the amount of terms retrieved. Can be used for optimization.</param>
        /// <param name="tokenizer">A tokenizer to tokenise the substring. Default tokenizer is WhiteSpaceTokenizer.</param>
        /// <returns>A list containing those terms matching the criterion.</returns>
        public static List<Term> GetTerms(TermSet termset, string substring, uint lcid, bool defaultOnly, int limit, Tokenizer tokenizer)
        {

            //new term collection for the results:
            List<Term> result = new List<Term>();

            //check relation of termstores to metadata databases:
            List<Microsoft.SharePoint.Administration.SPDatabase> dbs = DBTools.getMetadataDatabases(termset.TermStore.Name);
            Microsoft.SharePoint.Administration.SPDatabase db = dbs[0];


            using (SqlConnection conn = new SqlConnection(db.DatabaseConnectionString))
            {
                //build sheer sql command via loop:
                string where = "";

                IEnumerable<string> tokens = tokenizer.tokenize(substring);
                int i = 0;
                foreach (string token in tokens)
                {
                    if (i > 0)
                    {
                        where += " AND ";
                    }
                    where += "upper(l.Label) LIKE upper(@searchterm" + i + ")";
                    ++i;
                }
                if (i == 0) return result;

                string sql = String.Format(
                        @"SELECT {2} t.UniqueId FROM dbo.ECMTermLabel l 
JOIN dbo.ECMTerm t ON l.TermId = t.Id {1} AND l.LCID = @lcid
JOIN dbo.ECMTermSetMembership m ON l.TermId = m.TermId AND m.TermSetId IN (SELECT Id FROM dbo.ECMTermSet WHERE UniqueId = @termsetId) 
WHERE {0}",
                        where,
                        defaultOnly ? "AND l.IsDefault = @isDefault" : "",
                        (limit > -1 ? "TOP " + limit : "")
                    );

                //create the SQL command object used for execution:
                SqlCommand command = new SqlCommand(sql, conn);

                i = 0;
                foreach (string token in tokens)
                {
                    SqlParameter par = new SqlParameter("@searchterm" + i, System.Data.SqlDbType.NVarChar);
                    par.Value = "%" + token + "%";

                    command.Parameters.Add(par);

                    i++;
                }

                SqlParameter lcidPar = new SqlParameter("@lcid", System.Data.SqlDbType.Int);
                lcidPar.Value = lcid;
                command.Parameters.Add(lcidPar);

                SqlParameter defPar = new SqlParameter("@isDefault", System.Data.SqlDbType.Bit);
                defPar.Value = defaultOnly;
                if (defaultOnly) command.Parameters.Add(defPar);

                SqlParameter termsetPar = new SqlParameter("@termsetId", System.Data.SqlDbType.UniqueIdentifier);
                termsetPar.Value = termset.Id;
                command.Parameters.Add(termsetPar);

                conn.Open();

                //execute sql command:
                SqlDataReader dreader = command.ExecuteReader();

                while (dreader.Read())
                {
                    Guid termId = (Guid)dreader.GetValue(0);
                    // The lookup goes through the term set, so a term that exists in the database
                    // but does not resolve through this set is dropped.
                    Term term = termset.GetTerm(termId);
                    if (term != null)
                    {
                        result.Add(term);
                    }
                }

                conn.Close();

                return result;
            }
        }


        /// <summary>
        /// 
        /// Tokenises the given substring using the given tokenizer,
        /// then returns all terms, where for each of those tokens a label exists that
        /// contains this token.
        /// The lookup are performed by direct database queries, making this function quite fast.
        /// 
        /// </summary>
        /// <param name="term">The term against which the query should be performed.</param>
        /// <param name="substring">The string containing search words.</param>
        /// <param name="lcid">A valid LCID of the language of the labels `substring` is composed of.</param>
        /// <param name="defaultOnly">Whether only default labels should be looked up.</param>
        /// <returns>A list containing those terms matching the criterion.</returns>
        public static List<Term> GetTerms(Term term, string substring, uint lcid, bool defaultOnly)
        {
            return GraspTermStore.GetTerms(term, substring, lcid, defaultOnly, -1, new WhiteSpaceTokenizer());
        }

        /// <summary>
        /// 
        /// Tokenises the given substring using the given tokenizer,
        /// then returns all terms, where for each of those tokens a label exists that
        /// contains this token.
        /// The lookup are performed by direct database queries, making this function quite fast.
        /// 
        /// </summary>
        /// <param name="term">The term against which the query should be performed.</param>
        /// <param name="substring">The string containing search words.</param>
        /// <param name="lcid">A valid LCID of the language of the labels `substring` is composed of.</param>
        /// <param name="defaultOnly">Whether only default labels should be looked up.</param>
        /// <param name="limit">Upper bound on the amount of terms retrieved. Can be used for optimization.</param>
        /// <returns>A list containing those terms matching the criterion.</returns>
        public static List<Term> GetTerms(Term term, string substring, uint lcid, bool defaultOnly, int limit)
        {
            return GraspTermStore.GetTerms(term, substring, lcid, defaultOnly, limit, new WhiteSpaceTokenizer());
        }

        /// <summary>
        /// 
        /// Tokenises the given substring using the given tokenizer,
        /// then returns all terms, where for each of those tokens a label exists that
        /// contains this token.
        /// The lookup are performed by direct database queries, making this function quite fast.
        /// 
        /// </summary>
        /// <param name="term">The term against which the query should be performed.</param>
        /// <param name="substring">The string containing search words.</param>
        /// <param name="lcid">A valid LCID of the language of the labels `substring` is composed of.</param>
        /// <param name="defaultOnly">Whether only default labels should be looked up.</param>
        /// <param name="limit">Upper bound on the amount of terms retrieved. Can be used for optimization.</param>
        /// <param name="tokenizer">A tokenizer to tokenise the substring. Default tokenizer is WhiteSpaceTokenizer.</param>
        /// <returns>A list containing those terms matching the criterion.</returns>
        public static List<Term> GetTerms(Term term, string substring, uint lcid, bool defaultOnly, int limit, Tokenizer tokenizer)
        {

            // The list holds the term itself plus every term linked under it through "parent0"
            // ancestry. Each GUID becomes one @termIdN placeholder below. The list always has at
            // least the starting term, so the OR list is never empty.
            List<Guid> subTreeRoots = getMultiSubtrees(term, delegate(List<string> subtreeIds) { });

            //build the where clause:
            string termIdWhere = "";
            int i = 0;
            foreach (Guid g in subTreeRoots)
            {
                if (i > 0)
                {
                    termIdWhere += " OR ";
                }
                termIdWhere += "UniqueId = @termId" + i;
                ++i;
            }



            //new term collection for the results:
            List<Term> result = new List<Term>();

            //check relation of termstores to metadata databases:
            List<Microsoft.SharePoint.Administration.SPDatabase> dbs = DBTools.getMetadataDatabases(term.TermStore.Name);
            Microsoft.SharePoint.Administration.SPDatabase db = dbs[0];


            using (SqlConnection conn = new SqlConnection(db.DatabaseConnectionString))
            {
                //build sheer sql command via loop:
                string where = "";

                IEnumerable<string> tokens = tokenizer.tokenize(substring);
                i = 0;
                foreach (string token in tokens)
                {
                    if (i > 0)
                    {
                        where += " AND ";
                    }
                    where += "upper(l.Label) LIKE upper(@searchterm" + i + ")";
                    ++i;
                }
                if (i == 0) return result;

                // m.Path is matched three ways, as the first segment, a middle segment or the last
                // segment, each separated by backslashes. This lets a term ID match only a whole
                // path segment; a bare substring match would let ID 12 hit 123. Each subquery is
                // placed in a LIKE as a scalar. SQL Server raises an error when a scalar subquery
                // returns more than one row, so this works only while {3} matches a single ECMTerm
                // row. Passing more than one subtree root makes the statement fail at run time.
                string sql = String.Format(
                        @"SELECT {2} t.UniqueId FROM dbo.ECMTermLabel l 
JOIN dbo.ECMTerm t ON l.TermId = t.Id {1} AND l.LCID = @lcid
JOIN dbo.ECMTermSetMembership m ON l.TermId = m.TermId AND (m.Path LIKE (SELECT CONVERT(varchar(8), Id)+'\%' FROM dbo.ECMTerm WHERE {3}) OR m.Path LIKE (SELECT '%\'+CONVERT(varchar(8), Id)+'\%' FROM dbo.ECMTerm WHERE {3}) OR m.Path LIKE (SELECT '%\'+CONVERT(varchar(8), Id) FROM dbo.ECMTerm WHERE {3}))
WHERE {0}",
                        where,
                        defaultOnly ? "AND l.IsDefault = @isDefault" : "",
                        (limit > -1 ? "TOP " + limit : ""),
                        termIdWhere
                    );

                //create the SQL command object used for execution:
                SqlCommand command = new SqlCommand(sql, conn);

                i = 0;
                foreach (string token in tokens)
                {
                    SqlParameter par = new SqlParameter("@searchterm" + i, System.Data.SqlDbType.NVarChar);
                    par.Value = "%" + token + "%";

                    command.Parameters.Add(par);

                    i++;
                }

                SqlParameter lcidPar = new SqlParameter("@lcid", System.Data.SqlDbType.Int);
                lcidPar.Value = lcid;
                command.Parameters.Add(lcidPar);

                SqlParameter defPar = new SqlParameter("@isDefault", System.Data.SqlDbType.Bit);
                defPar.Value = defaultOnly;
                if (defaultOnly) command.Parameters.Add(defPar);

                i = 0;
                foreach (Guid g in subTreeRoots)
                {
                    SqlParameter termIdPar = new SqlParameter("@termId" + i, System.Data.SqlDbType.UniqueIdentifier);
                    termIdPar.Value = g;
                    command.Parameters.Add(termIdPar);
                    i++;
                }

                conn.Open();

                //execute sql command:
                SqlDataReader dreader = command.ExecuteReader();

                while (dreader.Read())
                {
                    Guid termId = (Guid)dreader.GetValue(0);
                    Term found = term.TermStore.GetTerm(termId);
                    if (found != null)
                    {
                        result.Add(found);
                    }
                }

                conn.Close();

                return result;
            }
        }

        /// <summary>
        /// This function tokenises the given substring using the specified tokenizer,
        /// then returns all terms, where for each of those tokens a label exists that
        /// contains this token.
        /// Along with labels it retrieves descriptions and synonyms of these terms.
        /// The lookup are performed by direct database queries, making this function quite fast.
        /// </summary>
        /// <param name="term">The node on whose subtree the search shall be performed (including the node itself).</param>
        /// <param name="substring">The string containing the search words.</param>
        /// <param name="limit">Upper bound on the amount of terms retrieved.</param>
        /// <param name="tokenizer">A tokenizer to tokenise the substring. Default tokenizer is WhiteSpaceTokenizer.</param>
        /// <returns>A list containing those terms matching the criterion.</returns>
        public static List<MatchingTerm> GetTermsAndSynonyms(Term term, string substring, int limit, Tokenizer tokenizer)
        {

            List<Guid> subTreeRoots = getMultiSubtrees(term, delegate(List<string> subtreeIds) { });

            //build the where clause:
            string termIdWhere = "";
            int i = 0;
            foreach (Guid g in subTreeRoots)
            {
                if (i > 0)
                {
                    termIdWhere += " OR ";
                }
                termIdWhere += "UniqueId = @termId" + i;
                ++i;
            }

            // {1} is a TOP of limit*10 rows, because one term returns a row per matching label,
            // and the rows are merged into at most limit terms later. For limit 5, up to 50 rows
            // are read to fill 5 terms. PATINDEX uses only the first token; a string without
            // tokens returns no term before a query is made. Rows are ordered with default
            // labels first, then by an earlier match position, then by a shorter label. This order
            // decides which terms fill the limit.
            string sql = @"SELECT {1} l.Label, l2.Label, t.UniqueId, d.Description, p.PropertyValue, LEN(l.Label) AS l_label, PATINDEX(@searchterm0, l.Label) AS patinx FROM dbo.ECMTermLabel l 
JOIN dbo.ECMTerm t ON l.TermId = t.Id 
JOIN dbo.ECMTermLabel l2 ON l.TermId = l2.TermId AND l2.IsDefault = 1
JOIN dbo.ECMTermSetMembership m ON l.TermId = m.TermId AND (m.Path LIKE (SELECT CONVERT(varchar(8), Id)+'\%' FROM dbo.ECMTerm WHERE {2}) OR m.Path LIKE (SELECT '%\'+CONVERT(varchar(8), Id)+'\%' FROM dbo.ECMTerm WHERE {2}) OR m.Path LIKE (SELECT '%\'+CONVERT(varchar(8), Id) FROM dbo.ECMTerm WHERE {2}))
LEFT JOIN dbo.ECMTermDescription d ON l.TermId = d.TermId
LEFT JOIN dbo.ECMTermProperty p ON l.TermId = p.TermId AND p.PropertyName = '{3}'
WHERE {0} ORDER BY l.isDefault DESC,patinx ASC, l_label ASC";

            return GetTermsAndSynonyms(delegate(string where, SqlConnection conn)
            {
                // termIdWhere and subTreeRoots are captured from the outer method. The parameters
                // are added in the same order as the placeholders were numbered.
                string sqlTemp = String.Format(sql, where, "TOP " + limit * 10, termIdWhere, "uri");

                //create the SQL command object used for execution:
                SqlCommand command = new SqlCommand(sqlTemp, conn);

                int i2 = 0;
                foreach (Guid g in subTreeRoots)
                {
                    SqlParameter termIdPar = new SqlParameter("@termId" + i2, System.Data.SqlDbType.UniqueIdentifier);
                    termIdPar.Value = g;
                    command.Parameters.Add(termIdPar);
                    i2++;
                }

                return command;
            }, term.TermStore.Name, substring, limit, tokenizer);
        }

        /// <summary>
        /// This function tokenises the given substring using the specified tokenizer,
        /// then returns all terms, where for each of those tokens a label exists that
        /// contains this token.
        /// Along with labels it retrieves descriptions and synonyms of these terms.
        /// The lookup are performed by direct database queries, making this function quite fast.
        /// </summary>
        /// <param name="group">The group to search in.</param>
        /// <param name="substring">The string containing the search words.</param>
        /// <param name="limit">Upper bound on the amount of terms retrieved.</param>
        /// <param name="tokenizer">A tokenizer to tokenise the substring. Default tokenizer is WhiteSpaceTokenizer.</param>
        /// <returns>A list containing those terms matching the criterion.</returns>
        public static List<MatchingTerm> GetTermsAndSynonyms(Group group, string substring, int limit, Tokenizer tokenizer)
        {

            //build the where clause:
            int i = 0;
            string groupWhere = "";
            foreach (TermSet ts in group.TermSets)
            {
                if (i > 0)
                {
                    groupWhere += " OR ";
                }
                groupWhere += "UniqueId = @termsetId" + i;
                ++i;
            }
            if (i == 0) return new List<MatchingTerm>();

            string sql = @"SELECT {1} l.Label, l2.Label, t.UniqueId, d.Description, p.PropertyValue, LEN(l.Label) AS l_label, PATINDEX(@searchterm0, l.Label) AS patinx FROM dbo.ECMTermLabel l 
JOIN dbo.ECMTerm t ON l.TermId = t.Id 
JOIN dbo.ECMTermLabel l2 ON l.TermId = l2.TermId AND l2.IsDefault = 1
JOIN dbo.ECMTermSetMembership m ON l.TermId = m.TermId AND m.TermSetId IN (SELECT Id FROM dbo.ECMTermSet WHERE {2} ) 
LEFT JOIN dbo.ECMTermDescription d ON l.TermId = d.TermId
LEFT JOIN dbo.ECMTermProperty p ON l.TermId = p.TermId AND p.PropertyName = '{3}'
WHERE {0} ORDER BY l.isDefault DESC,patinx ASC, l_label ASC";

            return GetTermsAndSynonyms(delegate(string where, SqlConnection conn)
            {
                string sqlTemp = String.Format(sql, where, "TOP " + limit * 10, groupWhere, "uri");

                //create the SQL command object used for execution:
                SqlCommand command = new SqlCommand(sqlTemp, conn);

                // This reuses the outer i, which the lambda captures. It is reset to 0 first so
                // the @termsetIdN names line up with groupWhere.
                i = 0;
                foreach (TermSet ts in group.TermSets)
                {
                    SqlParameter termsetPar = new SqlParameter("@termsetId" + i, System.Data.SqlDbType.UniqueIdentifier);
                    termsetPar.Value = ts.Id;
                    command.Parameters.Add(termsetPar);
                    i++;
                }

                return command;
            }, group.TermStore.Name, substring, limit, tokenizer);


        }

        /// <summary>
        /// This function tokenises the given substring using the specified tokenizer,
        /// then returns all terms, where for each of those tokens a label exists that
        /// contains this token.
        /// Along with labels it retrieves descriptions and synonyms of these terms.
        /// The lookup are performed by direct database queries, making this function quite fast.
        /// </summary>
        /// <param name="termSet">The termset to search in.</param>
        /// <param name="substring">The string containing the search words.</param>
        /// <param name="limit">Upper bound on the amount of terms retrieved.</param>
        /// <param name="tokenizer">A tokenizer to tokenise the substring. Default tokenizer is WhiteSpaceTokenizer.</param>
        /// <returns>A list containing those terms matching the criterion.</returns>
        public static List<MatchingTerm> GetTermsAndSynonyms(TermSet termSet, string substring, int limit, Tokenizer tokenizer)
        {

            string sql = @"SELECT {1} l.Label, l2.Label, t.UniqueId, d.Description, p.PropertyValue, LEN(l.Label) AS l_label, PATINDEX(@searchterm0, l.Label) AS patinx FROM dbo.ECMTermLabel l 
JOIN dbo.ECMTerm t ON l.TermId = t.Id 
JOIN dbo.ECMTermLabel l2 ON l.TermId = l2.TermId AND l2.IsDefault = 1
JOIN dbo.ECMTermSetMembership m ON l.TermId = m.TermId AND m.TermSetId IN (SELECT Id FROM dbo.ECMTermSet WHERE UniqueId = @termsetId) 
LEFT JOIN dbo.ECMTermDescription d ON l.TermId = d.TermId
LEFT JOIN dbo.ECMTermProperty p ON l.TermId = p.TermId AND p.PropertyName = '{2}'
WHERE {0} ORDER BY l.isDefault DESC,patinx ASC, l_label ASC";

            return GetTermsAndSynonyms(delegate(string where, SqlConnection conn)
            {
                string sqlTemp = String.Format(sql, where, "TOP " + limit * 10, "uri");

                //create the SQL command object used for execution:
                SqlCommand command = new SqlCommand(sqlTemp, conn);

                SqlParameter termsetPar = new SqlParameter("@termsetId", System.Data.SqlDbType.UniqueIdentifier);
                termsetPar.Value = termSet.Id;
                command.Parameters.Add(termsetPar);

                return command;

            }, termSet.TermStore.Name, substring, limit, tokenizer);


        }

        /// <summary>
        /// This function tokenises the given substring using the specified tokenizer,
        /// then returns all terms, where for each of those tokens a label exists that
        /// contains this token.
        /// Along with labels it retrieves descriptions and synonyms of these terms.
        /// The lookup are performed by direct database queries, making this function quite fast.
        /// </summary>
        /// <param name="termStore">The termstore to search in.</param>
        /// <param name="substring">The string containing the search words.</param>
        /// <param name="limit">Upper bound on the amount of terms retrieved.</param>
        /// <param name="tokenizer">A tokenizer to tokenise the substring. Default tokenizer is WhiteSpaceTokenizer.</param>
        /// <returns>A list containing those terms matching the criterion.</returns>
        public static List<MatchingTerm> GetTermsAndSynonyms(TermStore termStore, string substring, int limit, Tokenizer tokenizer)
        {

            string sql = @"SELECT {1} l.Label, l2.Label, t.UniqueId, d.Description, p.PropertyValue, LEN(l.Label) AS l_label, PATINDEX(@searchterm0, l.Label) AS patinx FROM dbo.ECMTermLabel l 
JOIN dbo.ECMTerm t ON l.TermId = t.Id 
JOIN dbo.ECMTermLabel l2 ON l.TermId = l2.TermId AND l2.IsDefault = 1
LEFT JOIN dbo.ECMTermDescription d ON l.TermId = d.TermId
LEFT JOIN dbo.ECMTermProperty p ON l.TermId = p.TermId AND p.PropertyName = '{2}'
WHERE {0} ORDER BY l.isDefault DESC,patinx ASC, l_label ASC";

            return GetTermsAndSynonyms(delegate(string where, SqlConnection conn)
            {
                string sqlTemp = String.Format(sql, where, "TOP " + limit * 10, "uri");

                //create the SQL command object used for execution:
                return new SqlCommand(sqlTemp, conn);

            }, termStore.Name, substring, limit, tokenizer);

        }

        private static List<MatchingTerm> GetTermsAndSynonyms(Func<string, SqlConnection, SqlCommand> command_f, string termstoreName, string substring, int limit, Tokenizer tokenizer)
        {

            //check relation of termstores to metadata databases:
            List<Microsoft.SharePoint.Administration.SPDatabase> dbs = DBTools.getMetadataDatabases(termstoreName);
            if (dbs.Count == 0) return new List<MatchingTerm>();
            Microsoft.SharePoint.Administration.SPDatabase db = dbs[0];


            using (SqlConnection conn = new SqlConnection(db.DatabaseConnectionString))
            {
                //build sheer sql command via loop:
                string where = "";

                IEnumerable<string> tokens = tokenizer.tokenize(substring);
                int i = 0;
                foreach (string token in tokens)
                {
                    if (i > 0)
                    {
                        where += " AND ";
                    }
                    where += "(upper(l.Label) LIKE upper(@searchterm" + i + "))";
                    ++i;
                }
                if (i == 0) return new List<MatchingTerm>();

                SqlCommand command = command_f.Invoke(where, conn);

                i = 0;
                foreach (string token in tokens)
                {
                    SqlParameter par = new SqlParameter("@searchterm" + i, System.Data.SqlDbType.NVarChar);
                    par.Value = "%" + token + "%";

                    command.Parameters.Add(par);

                    i++;
                }

                
                //make an ordered dictionary to remember how the labels came in:
                OrderedDictionary<string, MatchingTerm> result = new OrderedDictionary<string,MatchingTerm>();

                conn.Open();

                //execute sql command:
                SqlDataReader dreader = command.ExecuteReader();

                i = 0;

                // The count i rises only when a new term is added, not per row. Reading stops once
                // limit distinct terms are collected, even though more synonym rows for terms
                // already kept may follow.
                while (dreader.Read() && i < limit)
                {
                    //get all informations:
                    string label = (string)dreader.GetValue(0);
                    string defaultLabel = (string)dreader.GetValue(1);
                    Guid termId = (Guid)dreader.GetValue(2);
                    object description = dreader.GetValue(3);
                    object uri = dreader.GetValue(4);

                    string desc = description is DBNull ? "" : (string)description;
                    string termuri = uri is DBNull ? "" : (string)uri;

                    // A row whose matching label is the default label creates the term. A repeat
                    // of that default row is ignored. A synonym row either adds to an existing
                    // term or creates the term with the synonym already attached. The order of
                    // insertion follows the SQL ORDER BY, and the returned list keeps it.
                    if (label == defaultLabel)
                    {
                        if (!result.ContainsKey(termId.ToString()))
                        {
                            MatchingTerm term = new MatchingTerm(defaultLabel, termId, termstoreName);
   
                            // An empty description or URI is treated the same as NULL and left
                            // unset.
                            if(desc != "") term.setDescription(desc);
                            if (termuri != "") term.setTermURI(termuri);


                            result.Add(termId.ToString(), term);

                            ++i;
                        }
                    }
                    else
                    {
                        //check whether term already exists:
                        if (result.ContainsKey(termId.ToString())) {
                            MatchingTerm term = result[termId.ToString()];

                           // The same synonym may be added more than once when the description or
                           // property joins multiply the rows.
                           term.addAltLabel(label);

                        } else {
                            MatchingTerm term = new MatchingTerm(defaultLabel, termId, termstoreName);
                            if(desc != "") term.setDescription(desc);
                            if (termuri != "") term.setTermURI(termuri);


                            term.addAltLabel(label);

                            result.Add(termId.ToString(), term);

                            ++i;
                            
                        }
                    }
                }

               
                conn.Close();

                //convery to list:
                return result.Values.ToList();

            }

        }

        /// <summary>
        /// Retrieves those terms that are used in any content type within this termstore, and limits the result by <paramref name="limit" />.
        /// </summary>
        /// <param name="termStore">The term store to search in.</param>
        /// <param name="limit">Maximum amount of terms to retrieve.</param>
        /// <returns>Dictionary mapping term GUIDs to their usage counter.</returns>
        private static Dictionary<Guid, int> getUsedTerms(TermStore termStore, int limit)
        {
            // This counts joined rows per term, not usages alone. Each used-term row is multiplied
            // by the term's label count. For a term used 3 times with 2 labels, freq is 6. The TOP
            // clause has no ORDER BY, so which terms are returned is not defined.
            string sql = @"SELECT {0} t.UniqueId, COUNT(t.Id) AS freq FROM dbo.ECMUsedTerms u
JOIN dbo.ECMTerm t ON t.Id = u.TermId
JOIN dbo.ECMTermLabel l ON l.TermId = t.Id
GROUP BY t.UniqueId";
            return getUsedTerms(delegate(string x, SqlConnection conn)
           {
               string sqlTemp = String.Format(sql, "TOP " + limit*10);

               //create the SQL command object used for execution:
               return new SqlCommand(sqlTemp, conn);

           }, termStore.Name, limit);
        }

        /// <summary>
        /// Retrieves those terms that are within the subtree defined by <paramref name="term" /> and are used in any content type,
        /// and limits the result by <paramref name="limit" />.
        /// </summary>
        /// <param name="term">The parent node of the subtree to search in.</param>
        /// <param name="limit">Maximum amount of terms to retrieve.</param>
        /// <returns>Dictionary mapping term GUIDs to their usage counter.</returns>
        private static Dictionary<Guid, int> getUsedTerms(Term term, int limit)
        {
            List<Guid> subTreeRoots = getMultiSubtrees(term, delegate(List<string> subtreeIds) { });

            //build the where clause:
            string termIdWhere = "";
            int i = 0;
            foreach (Guid g in subTreeRoots)
            {
                if (i > 0)
                {
                    termIdWhere += " OR ";
                }
                termIdWhere += "UniqueId = @termId" + i;
                ++i;
            }

            string sql = String.Format(
                   @"SELECT {0} t.UniqueId, COUNT(t.Id) AS freq FROM dbo.ECMUsedTerms u
JOIN dbo.ECMTerm t ON t.Id = u.TermId
JOIN dbo.ECMTermLabel l ON l.TermId = t.Id
JOIN dbo.ECMTermSetMembership m ON l.TermId = m.TermId AND (m.Path LIKE (SELECT '%'+CONVERT(varchar(8), Id)+'\%' FROM dbo.ECMTerm WHERE {1}) OR m.Path LIKE (SELECT '%\'+CONVERT(varchar(8), Id)+'%' FROM dbo.ECMTerm WHERE {1}))
GROUP BY t.UniqueId",
                   "TOP " + limit*10,
                   termIdWhere
               );



    


            return getUsedTerms(delegate(string x, SqlConnection conn)
            {
                // The sql string has already been formatted, so no {0} remains and this second
                // Format leaves the text unchanged. The lambda's x argument is not used.
                string sqlTemp = String.Format(sql, "TOP " + limit * 10);

                //create the SQL command object used for execution:
                SqlCommand command = new SqlCommand(sqlTemp, conn);

                i = 0;
                foreach (Guid g in subTreeRoots)
                {
                    SqlParameter par = new SqlParameter("@termId" + i, System.Data.SqlDbType.UniqueIdentifier);
                    par.Value = g;
                    command.Parameters.Add(par);
                    i++;
                }

                return command;

            }, term.TermStore.Name, limit);

        }


        /// <summary>
        /// Retrieves those terms that are within any term set of the given group and are used in any content type,
        /// and limits the result by <paramref name="limit" />.
        /// </summary>
        /// <param name="group">The group to search in.</param>
        /// <param name="limit">Maximum amount of terms to retrieve.</param>
        /// <returns>Dictionary mapping term GUIDs to their usage counter.</returns>
        private static Dictionary<Guid, int> getUsedTerms(Group group, int limit)
        {

            //build the where clause:
            int i = 0;
            string groupWhere = "";
            foreach (TermSet ts in group.TermSets)
            {
                if (i > 0)
                {
                    groupWhere += " OR ";
                }
                groupWhere += "UniqueId = @termsetId" + i;
                ++i;
            }
            if (i == 0) return new Dictionary<Guid, int>();

            string sql = String.Format(
                    @"SELECT {0} t.UniqueId, COUNT(t.Id) AS freq FROM dbo.ECMUsedTerms u
JOIN dbo.ECMTerm t ON t.Id = u.TermId
JOIN dbo.ECMTermLabel l ON l.TermId = t.Id
JOIN dbo.ECMTermSetMembership m ON l.TermId = m.TermId AND m.TermSetId IN (SELECT Id FROM dbo.ECMTermSet WHERE {1} ) 
GROUP BY t.UniqueId",
                    "TOP " + limit*10,
                    groupWhere
                );



            return getUsedTerms(delegate(string x, SqlConnection conn)
            {
                string sqlTemp = String.Format(sql, "TOP " + limit * 10);

                //create the SQL command object used for execution:
                SqlCommand command = new SqlCommand(sqlTemp, conn);

                i = 0;
                foreach (TermSet ts in group.TermSets)
                {
                    SqlParameter termsetPar = new SqlParameter("@termsetId" + i, System.Data.SqlDbType.UniqueIdentifier);
                    termsetPar.Value = ts.Id;
                    command.Parameters.Add(termsetPar);
                    i++;
                }

                return command;

            }, group.TermStore.Name, limit);
        }


        /// <summary>
        /// Retrieves those terms that are within the given term set and are used in any content type,
        /// and limits the result by <paramref name="limit" />.
        /// </summary>
        /// <param name="termSet">The term set to search in.</param>
        /// <param name="limit">Maximum amount of terms to retrieve.</param>
        /// <returns>Dictionary mapping term GUIDs to their usage counter.</returns>
        private static Dictionary<Guid, int> getUsedTerms(TermSet termSet, int limit)
        {

            string sql = String.Format(
                    @"SELECT {0} t.UniqueId, COUNT(t.Id) AS freq FROM dbo.ECMUsedTerms u
JOIN dbo.ECMTerm t ON t.Id = u.TermId
JOIN dbo.ECMTermLabel l ON l.TermId = t.Id
JOIN dbo.ECMTermSetMembership m ON l.TermId = m.TermId AND m.TermSetId IN (SELECT Id FROM dbo.ECMTermSet WHERE UniqueId = @termsetId)
GROUP BY t.UniqueId",
                    "TOP " + limit*10
                );



            return getUsedTerms(delegate(string x, SqlConnection conn)
            {
                string sqlTemp = String.Format(sql, "TOP " + limit * 10);

                //create the SQL command object used for execution:
                SqlCommand command = new SqlCommand(sqlTemp, conn);

                SqlParameter termsetPar = new SqlParameter("@termsetId", System.Data.SqlDbType.UniqueIdentifier);
                termsetPar.Value = termSet.Id;
                command.Parameters.Add(termsetPar);

                return command;

            }, termSet.TermStore.Name, limit);
        }

        /// <summary>
        /// command_f receives an empty where string. Each caller builds its full SQL from its own
        /// scope. When no metadata database exists for the store, it returns an empty dictionary.
        /// </summary>
        private static Dictionary<Guid, int> getUsedTerms(Func<string, SqlConnection, SqlCommand> command_f, string termstoreName, int limit)
        {

            //check relation of termstores to metadata databases:
            List<Microsoft.SharePoint.Administration.SPDatabase> dbs = DBTools.getMetadataDatabases(termstoreName);
            if (dbs.Count == 0) return new Dictionary<Guid, int>();
            Microsoft.SharePoint.Administration.SPDatabase db = dbs[0];

            //result store:
            Dictionary<Guid, int> res = new Dictionary<Guid,int>();

            using (SqlConnection conn = new SqlConnection(db.DatabaseConnectionString))
            {
                string where = "";

                

                SqlCommand command = command_f.Invoke(where, conn);

           
                conn.Open();

                //execute sql command:
                SqlDataReader dreader = command.ExecuteReader();


                int i = 0;
                // Reading stops once limit terms are read, below the TOP in the SQL.
                while (dreader.Read() && i < limit)
                {
                    Guid id = (Guid)dreader.GetValue(0);
                    // COUNT returns int in SQL Server, so the cast holds. The IDs are unique
                    // because the SQL groups by UniqueId, so Add will not throw on a duplicate
                    // key.
                    int count = (int)dreader.GetValue(1);

                    res.Add(id, count);
                    ++i;
                }


                conn.Close();
            }

            return res;

        }


        /// <summary>
        /// <para>Collects all subtrees rooted at the terms within <paramref name="terms"/>.
        /// At every step of the term acquisition, <paramref name="func"/> is executed with the currently collected term IDs:
        /// This way you can for example prematurely end the acquisition.</para>
        /// 
        /// <para>At the end, <paramref name="onTermSubtree"/> is executed per term to pass pairs of term and accordingly collected subtree Ids. This way
        /// fine-granular information about which terms actually were complete will be provided, and assigned to the respective given term from your collection.</para>
        /// </summary>
        /// <param name="terms">A set of terms to collect subtrees</param>
        /// <param name="func">Function to execute at every step of the term acquisition.</param>
        /// <param name="onTermSubtree">Function to execute for any given term together with its collected subtrees.</param>
        /// <returns>A list of all terms within all subtrees.</returns>
        public static List<Guid> getMultiSubtrees(List<Term> terms, Action<List<string>> func, Action<Term, List<Guid>> onTermSubtree)
        {
            List<Guid> all = new List<Guid>();
            // An empty input returns an empty list before terms[0] is read.
            if (terms.Count == 0) return all;

            // One parents map is built from the first term's term set and reused for every term in
            // the list. The list is therefore expected to share one term set. Terms from other
            // sets would be expanded using the wrong map.
            Dictionary<string, List<string>> parentsMap = getMultiParentsMap(terms[0].TermSet);

            foreach (Term term in terms)
            {
                List<Guid> subtree = getMultiSubtrees(term, func, parentsMap);
                onTermSubtree.Invoke(term, subtree);
                all.AddRange(subtree);
            }

            // Subtrees of different roots can overlap, so the union is made distinct. onTermSubtree has
            // already received each term's own list, and those lists may overlap.
            return all.Distinct().ToList();
        }

        /// <summary>
        /// <para>Collects all subtrees rooted at the given <paramref name="term"/>.
        /// At every step of the term acquisition, <paramref name="func"/> is executed with the currently collected term IDs:
        /// This way you can for example prematurely end the acquisition.</para>
        /// 
        /// </summary>
        /// <param name="term">A term to collect subtrees of</param>
        /// <param name="func">Function to execute at every step of the term acquisition.</param>
        /// <returns>A list of all terms within all collected subtrees.</returns>
        public static List<Guid> getMultiSubtrees(Term term, Action<List<string>> func)
        {

            Dictionary<string, List<string>> parentsMap = getMultiParentsMap(term.TermSet);

            return getMultiSubtrees(term, func, parentsMap);
        }

        /// <summary>
        /// <para>Collects all subtrees rooted at the given <paramref name="term"/>, using the given map of parents.
        /// At every step of the term acquisition, <paramref name="func"/> is executed with the currently collected term IDs:
        /// This way you can for example prematurely end the acquisition.</para>
        /// </summary>
        /// <param name="term">A term to collect subtrees of</param>
        /// <param name="func">Function to execute at every step of the term acquisition.</param>
        /// <param name="parentsMap">Map of term IDs to the IDs of their parents.</param>
        /// <returns>A list of all terms within all collected subtrees.</returns>
        private static List<Guid> getMultiSubtrees(Term term, Action<List<string>> func, Dictionary<string, List<string>> parentsMap)
        {
            List<Guid> all = new List<Guid>();

            List<string> termIds = new List<string>();
            List<string> visitedIds = new List<string>();

            termIds.Add(term.Id.ToString());
            visitedIds.Add(term.Id.ToString());

            all.Add(term.Id);

            do
            {
                // Each pass walks one level outward: it finds every term whose ancestor path
                // contains an ID from the current frontier and that has not been visited yet. The
                // loop ends when a pass finds nothing new. Because visited IDs are never expanded
                // again, cycles in the multi-parent graph cannot make it loop forever.
                termIds = getSubtreeRootNodes(termIds, parentsMap, visitedIds);
                visitedIds.AddRange(termIds);
                // The callback receives the live visitedIds list, not a copy, so anything it adds
                // or removes changes the traversal. The GetTerms and usage callers pass an empty
                // delegate.
                func.Invoke(visitedIds);
                all.AddRange(termIds.Select(x => new Guid(x)));
            } while (termIds.Count > 0);
            // A term reachable through several parents can be added more than once, so duplicates
            // are removed here. Distinct keeps first-seen order, so the starting term stays first.
            return all.Distinct().ToList();
        }

        /// <summary>
        /// Returns a map where each term ID is mapped to the list of its parent IDs (all parents and grand-parents et cetera)
        /// </summary>
        /// <param name="termset">The termset to search in</param>
        /// <returns>A map where ECMTerm Ids are mapped to their accessing tree paths.</returns>
        private static Dictionary<string, List<string>> getMultiParentsMap(TermSet termset)
        {
            Dictionary<string, List<string>> term_to_parents = new Dictionary<string, List<string>>();
            // Only terms that carry the "parent0" custom property are read, so only these terms
            // can be reached through an extra parent. Children linked through the ordinary term
            // tree are not in this map.
            TermCollection tc = termset.GetTermsWithCustomProperty("parent0", false);

            foreach (Term term in tc)
            {

                string[] parents = Grasp.ServiceLibrary.Data.TermTools.getParentGUIDs(term);

                foreach (string parent in parents)
                {
                    Term t = termset.TermStore.GetTerm(new Guid(parent));
                    // A parent GUID that no longer resolves to a term is skipped, so stale
                    // references do not break the map.
                    if (t == null) continue;

                    List<string> path = new List<string>();

                    // This builds a path from the parent up to the root, parent first. For parent
                    // P under A under root R, the path is [P, A, R].
                    do
                    {
                        path.Add(t.Id.ToString());
                        t = t.Parent;

                    } while (t != null);

                    // The key is the child term's ID; the paths of all its parents share one list.
                    if (term_to_parents.ContainsKey(term.Id.ToString())) term_to_parents[term.Id.ToString()].AddRange(path);
                    else term_to_parents.Add(term.Id.ToString(), path);
                }

            }

            return term_to_parents;

        }

        /// <param name="termIds">Initial set of term IDs.</param>
        /// <param name="visitedIds">Set of already visited term IDs</param>
        /// <returns>New set of still unvisited term Ids that are still scheduled for subtree-expansion</returns>
        private static List<string> getSubtreeRootNodes(List<string> termIds, Dictionary<string, List<string>> multipleParents, List<string> visitedIds)
        {

            List<string> result = new List<string>();

            foreach (string id in termIds)
            {

                //search for the node as child, it is missing:
                foreach (string child in multipleParents.Keys)
                {
                    // multipleParents maps a child ID to the full path of one of its parents, and
                    // that path includes the parent itself and every ancestor up to the root. So a
                    // match means id is some ancestor of this key, not only its direct parent. The
                    // key is added even when id is a grandparent, which lets one pass reach a
                    // whole subtree.
                    if (multipleParents[child].Contains(id))
                    {
                        if (!visitedIds.Contains(child))
                        {
                            //it is, thus add this child node the set which we are going to expand next:
                            result.Add(child);
                        }
                    }
                }



            }

            return result;
        }
    }
}
