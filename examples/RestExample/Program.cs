/*
 * Creates, lists, updates and deletes items of a REST service through a RestClient whose settings
 * come from rest.json, with the first argument replacing the configured uri. Every call shares one
 * client and one cancellation token that never cancels. The steps run in order because each
 * depends on the last: the two ids returned by SaveAsync are reused by the update, the reads and
 * the deletes. The last two blocks then show failures as typed exceptions: a read of an item that
 * was already deleted, and a save without a name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rest;
using Rest.Configuration;

namespace RestExample
{
    public class Item
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Lists, saves, updates and deletes items of the stand-in service (stubs/ServiceStub) with a
    /// RestClient built from rest.json; the first argument replaces the uri it names.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // The file is looked up next to the executable rather than in the working directory,
            // so the example finds rest.json wherever it is started from.
            var configuration = RestClientConfiguration.From(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rest.json"));
            // The override is applied after the file is loaded, so it wins over the uri in
            // rest.json.
            if (args.Length > 0)
                configuration.Uri = args[0];

            var none = CancellationToken.None;
            using (var client = new RestClient(configuration, null))
            {
                // SaveAsync gives back the id of the new resource, which the client reads from the
                // Location header of the reply; the tests show "/items/42" turning into 42.
                var appleId = await client.SaveAsync("items", new Item { Name = "apple", Description = "red" }, none);
                var bananaId = await client.SaveAsync("items", new Item { Name = "banana", Description = "yellow" }, none);
                Console.WriteLine($"Saved apple as {appleId} and banana as {bananaId}");

                // Each property of the anonymous object that is not null becomes a query pair, so
                // both Name and PageSize are sent here.
                var found = await client.GetAsync<List<Item>>("items", new { Name = "an", PageSize = 5 }, none);
                Console.WriteLine("Items named like 'an': " + string.Join(", ", found.Select(x => $"{x.Id} {x.Name}")));

                // The update goes out as PUT to the resource name plus the id, for example
                // "items/1".
                await client.UpdateAsync("items", appleId, new Item { Name = "green apple", Description = "sour" }, none);
                var apple = await client.GetAsync<Item>($"items/{appleId}", null, none);
                Console.WriteLine($"Updated {apple.Id}: {apple.Name} ({apple.Description})");

                await client.DeleteAsync("items", appleId, none);
                await client.DeleteAsync("items", bananaId, none);
                Console.WriteLine($"Deleted {appleId} and {bananaId}");

                try
                {
                    // The apple was deleted above, so this read is expected to fail with
                    // NotFoundException instead of returning an item.
                    await client.GetAsync<Item>($"items/{appleId}", null, none);
                }
                catch (NotFoundException ex)
                {
                    Console.WriteLine($"NotFoundException: {ex.Message} [{ex.StatusCode} {ex.Code}]");
                }

                try
                {
                    await client.SaveAsync("items", new Item { Name = "" }, none);
                }
                catch (BadRequestException ex)
                {
                    // Errors holds the per-property entries of the error body, each with
                    // PropertyName and Message.
                    Console.WriteLine($"BadRequestException: {ex.Message}; " + string.Join("; ", ex.Errors.Select(x => $"{x.PropertyName}: {x.Message}")));
                }
            }
        }
    }
}
