/*
 * Checks ApiHelper's calls against the stub server: categories, column records, the database
 * schema, products by id and by filter, and a user's plan. Each call gives a task, and the test
 * reads its string Result. Errors come back as strings such as "Error: BadRequest" or as plain
 * messages, not as faulted tasks. The whole class shares the one server of the "stub" collection.
 */
using my_api_lib;
using Xunit;

[Collection("stub")]
public class ApiHelperTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own ApiHelper.
    /// UseLocalHost sends its requests to the stub, whose answers carry localhost:5000 URLs.
    /// </summary>
    readonly ApiHelper api = new ApiHelper { UseLocalHost = true };

    [Fact]
    public void CategoriesSchemaAndRecordsComeFromTheLocalServer()
    {
        var categories = api.GetCategories();
        // The task is still running when it is returned, so GetCategories hands back before the
        // server has answered.
        Assert.False(categories.IsCompleted); // the caller's thread does not wait for the answer
        Assert.Equal("1;Furniture\n2;Lighting\n3;Textures", categories.Result);
        Assert.Equal("[\"Furniture\", \"Lighting\", \"Textures\"]", api.GetRecordsByColumnAsync("categories", "name").Result);
        // An unknown column gives the server's status text rather than an empty list.
        Assert.Equal("Error: BadRequest", api.GetRecordsByColumnAsync("categories", "nope").Result);
        Assert.Contains("CREATE TABLE products", api.PrintDatabaseSchema("schema").Result);
        Assert.Equal("Error: Unauthorized", api.PrintDatabaseSchema("wrong").Result);
    }

    [Fact]
    public void ProductsByIdAndByFilter()
    {
        string products = api.GetProduct(new[] { 1, 3 }).Result;
        Assert.StartsWith("[{\"id\": 1, \"name\": \"Classic Armchair\", \"category\": \"Furniture\"", products);
        Assert.Contains("\"id\": 3, \"name\": \"Pendant Lamp\"", products);
        Assert.Contains("\"file_url\": \"http://localhost:5000/download/3\"", products);
        Assert.Equal("No product IDs provided.", api.GetProduct(new int[0]).Result);
        // GetProductPolling returns the string itself, not a task. An id the server does not know
        // gives this message.
        Assert.Equal("No data found for the given Product IDs.", api.GetProductPolling(new[] { 999 }));

        // Matching ids come back joined with commas. A filter that matches nothing gives the text
        // "No products found." rather than an empty string.
        Assert.Equal("2,3", api.GetFilteredProductIdsAsync("", "", 0, 1, 0, null).Result);
        Assert.Equal("1,2", api.GetFilteredProductIdsAsync("", "", 0, 0, 1, new[] { "ARM", "chair" }).Result);
        Assert.Equal("3,5", api.GetFilteredProductIdsAsync("metal", "", 0, 0, 2, new string[0]).Result);
        Assert.Equal("No products found.", api.GetFilteredProductIdsAsync("glass", "", 0, 0, 0, null).Result);
    }

    [Fact]
    public void UserPlanInfo()
    {
        Assert.Equal("{\"email\": \"nodownloads@example.com\", \"plan\": \"Basic\", \"expires\": \"2099-12-31\", \"downloads_left\": 0}",
            api.GetUserPlanInfo("nodownloads@example.com").Result);
        Assert.Equal("Error: NotFound", api.GetUserPlanInfo("nobody@example.com").Result);
        Assert.Equal("Email is required.", api.GetUserPlanInfo("").Result);
    }
}
