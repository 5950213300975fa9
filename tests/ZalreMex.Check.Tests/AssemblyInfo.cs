// The tests point HOME and ZALREMEX_API_URL at their own folders and servers, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
