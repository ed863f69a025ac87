/*
 * Builds NEST query and sort objects for SearchDocument searches. The keyword and list overloads
 * without a Fields argument fix a weighted field set and pass it to the overloads that take one,
 * so every keyword becomes a bool_prefix multi_match. Label queries wrap those multi_matches in a
 * nested query on LabelsObjs, and value lists become term queries. All combined queries are bool
 * queries with only should clauses. Sort text is split into signed names, each mapped to a keyword
 * subfield; names with no mapping are dropped.
 */
using Nest;

using SERP.Framework.Business;
using SERP.SearchService.Entities;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SERP.SearchService.Common.Helper
{
    public static class SearchQueryHelper
    {
        /// <summary>
        /// Parses and writes the JSON back out with WriteIndented false, so the result is compact
        /// rather than indented; input that is not valid JSON makes JsonDocument.Parse throw.
        /// </summary>
        public static string PrettifyJsonString(string json)
        {
            using var jsonDocument = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(jsonDocument, new JsonSerializerOptions { WriteIndented = false });
        }

        public static QueryContainer BuildLabelsSearchQuery(List<string> labels, double minimumShouldMatch)
        {
            var shouldList = new List<QueryContainer>();
            // First() is never run; NEST reads the lambda only to build the path under LabelsObjs.
            // ObjectName is boosted 10, ObjectCode 5, and ObjectId and Color keep the default of
            // 1.
            var fields = Infer.Field<SearchDocument>(x => x.LabelsObjs.First().ObjectName, 10)
                .And<SearchDocument>(x => x.LabelsObjs.First().ObjectCode, 5)
                .And<SearchDocument>(x => x.LabelsObjs.First().ObjectId)
                .And<SearchDocument>(x => x.LabelsObjs.First().Color);

            foreach (var label in labels)
            {
                // With BoolPrefix the last term of the label is matched as a prefix. The
                // percentage is of the label's terms: with 50 and a four-term label, two terms
                // must match.
                shouldList.Add(new MultiMatchQuery
                {
                    Type = TextQueryType.BoolPrefix,
                    Fields = fields,
                    Query = label,
                    MinimumShouldMatch = MinimumShouldMatch.Percentage(minimumShouldMatch)
                });
            }

            // The nested path must be LabelsObjs so that the inner fields resolve against each
            // label object. The query name lets a hit report that it matched through labels_query.
            // With only should clauses, at least one label must match.
            return new NestedQuery
            {
                Name = @"labels_query",
                Path = Infer.Field<SearchDocument>(x => x.LabelsObjs),
                Query = new BoolQuery
                {
                    Should = shouldList
                }
            };
        }

        public static QueryContainer BuildListTextSearchQuery(IEnumerable<string> keywords, double minimumShouldMatch)
        {
            // Title is boosted 10, Description 5, Content and SearchKeyword 1.
            // BuildFullTextSearchQuery below repeats this set, so a change to one should be copied
            // to the other.
            var fields = Infer.Field<SearchDocument>(x => x.Title, 10)
                .And<SearchDocument>(x => x.Description, 5)
                .And<SearchDocument>(x => x.Content)
                .And<SearchDocument>(x => x.SearchKeyword);

            return BuildListTextSearchQuery(keywords, fields, minimumShouldMatch);
        }

        public static QueryContainer BuildFullTextSearchQuery(string keyword, double minimumShouldMatch)
        {
            var fields = Infer.Field<SearchDocument>(x => x.Title, 10)
                .And<SearchDocument>(x => x.Description, 5)
                .And<SearchDocument>(x => x.Content)
                .And<SearchDocument>(x => x.SearchKeyword);

            return BuildFullTextSearchQuery(keyword, fields, minimumShouldMatch);
        }

        public static QueryContainer BuildListTextSearchQuery(IEnumerable<string> keywords, Fields fields, double minimumShouldMatch)
        {
            var shouldList = new List<QueryContainer>();
            
            // Each keyword gets its own multi_match, so a document matching any single keyword is
            // a hit, and more matches add to its score.
            foreach (var keyword in keywords)
            {
                shouldList.Add(BuildFullTextSearchQuery(keyword, fields, minimumShouldMatch));
            }

            return new BoolQuery
            {
                Should = shouldList
            };
        }

        public static QueryContainer BuildFullTextSearchQuery(string keyword, Fields fields, double minimumShouldMatch)
        {
            return new MultiMatchQuery
            {
                Type = TextQueryType.BoolPrefix,
                Fields = fields,
                Query = keyword,
                MinimumShouldMatch = MinimumShouldMatch.Percentage(minimumShouldMatch)
            };
        }

        /// <summary>
        /// Term queries match exact stored values without analysis, so fieldFunc should point at a
        /// keyword-style field. Each value becomes one should clause, so any one value is enough to
        /// match.
        /// </summary>
        public static QueryContainer BuildListSearchQuery<T>(IEnumerable<T> values, System.Linq.Expressions.Expression<Func<SearchDocument, object>> fieldFunc)
        {
            var shouldList = new List<QueryContainer>();
            foreach (var value in values)
            {
                shouldList.Add(new TermQuery
                {
                    Field = Infer.Field(fieldFunc),
                    Value = value
                });
            }

            return new BoolQuery
            {
                Should = shouldList
            };
        }

        public static List<ISort> BuildSimpleBaseSorts(string sortExpression)
        {
            return BuildSimpleBaseSorts(sortExpression, sortFieldName => BuildFieldBySortFieldName(sortFieldName));
        }
        
        public static List<ISort> BuildSimpleBaseSorts(string sortExpression, Func<string, Field> fieldFunc)
        {
            var sorts = new List<ISort>();
            // A null or empty expression gives an empty list, so no sort is applied.
            if (string.IsNullOrEmpty(sortExpression))
            {
                return sorts;
            }

            sortExpression = QueryUtils.FormatSortInput(sortExpression);

            var sortItems = sortExpression.Split(",");

            foreach (var item in sortItems)
            {
                // For "-Code,+Id", "-Code" gives Descending and "+Id" gives Ascending. An item
                // with no sign is also Ascending.
                var sortOrder = (item.FirstOrDefault() == '-' ? SortOrder.Descending : SortOrder.Ascending);
                // Every '+' and '-' in the item is removed, not only a leading one, so a name that
                // contains a hyphen loses it.
                var sortFieldName = item.Replace("+", string.Empty).Replace("-", string.Empty);

                var sortField = fieldFunc.Invoke(sortFieldName);
                // A null field, as the default mapping gives for unknown names, drops the item
                // without error. The list keeps the order of the expression, which sets sort
                // priority.
                if (sortField != null)
                {
                    sorts.Add(new FieldSort
                    {
                        Field = sortField,
                        Order = sortOrder
                    });
                }
            }

            return sorts;
        }

        /// <summary>
        /// Each name maps to its .keyword subfield, since sorting needs an exact, unanalyzed value.
        /// The match is case-sensitive: "code" falls to the default and returns null. Date and flag
        /// names are read from AdditionProperties by dictionary key.
        /// </summary>
        private static Field BuildFieldBySortFieldName(string sortFieldName)
        {
            Field fieldResult;
            switch (sortFieldName)
            {
                case "Code":
                    fieldResult = Infer.Field<SearchDocument>(x => x.Code.Suffix("keyword"));
                    break;
                case "ObjectType":
                    fieldResult = Infer.Field<SearchDocument>(x => x.ObjectType.Suffix("keyword"));
                    break;
                case "OwnerId":
                    fieldResult = Infer.Field<SearchDocument>(x => x.OwnerId.Suffix("keyword"));
                    break;
                case "Id":
                    fieldResult = Infer.Field<SearchDocument>(x => x.Id.Suffix("keyword"));
                    break;
                case "CreatedOnDate":
                    fieldResult = Infer.Field<SearchDocument>(x => x.AdditionProperties["CreatedOnDate"].Suffix("keyword"));
                    break;
                case "LastModifiedOnDate":
                    fieldResult = Infer.Field<SearchDocument>(x => x.AdditionProperties["LastModifiedOnDate"].Suffix("keyword"));
                    break;
                case "IsPublish":
                    fieldResult = Infer.Field<SearchDocument>(x => x.AdditionProperties["IsPublish"].Suffix("keyword"));
                    break;
                case "PublishStartDate":
                    fieldResult = Infer.Field<SearchDocument>(x => x.AdditionProperties["PublishStartDate"].Suffix("keyword"));
                    break;
                case "PublishEndDate":
                    fieldResult = Infer.Field<SearchDocument>(x => x.AdditionProperties["PublishEndDate"].Suffix("keyword"));
                    break;
                case "IsActive":
                    fieldResult = Infer.Field<SearchDocument>(x => x.AdditionProperties["IsActive"].Suffix("keyword"));
                    break;
                default:
                    fieldResult = null;
                    break;
            }

            return fieldResult;
        }
    }
}
