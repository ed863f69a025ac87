// Builds one search request from a sort expression (first argument) and keywords (the rest),
// and prints the JSON body that would be sent to Elasticsearch. No server is contacted.
using Elasticsearch.Net;
using Nest;
using SERP.SearchService.Common.Extensions;
using SERP.SearchService.Entities;

var request = new SearchRequest<SearchDocument>
{
    Query = args.Skip(1).BuildListTextSearchQuery(75),
    Sort = args[0].BuildSimpleBaseSorts()
};

string json = new ElasticClient().RequestResponseSerializer.SerializeToString(request);
Console.WriteLine(json.PrettifyJsonString());
