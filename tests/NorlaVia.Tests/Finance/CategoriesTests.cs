/*
 * Covers the category service. The tests check seeding default categories from templates, which
 * runs only while the account has no categories. They check adding template categories, which
 * pulls in a subcategory's parent and skips names that already exist. They also check the
 * validation rules for a category's name and parent.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Finance;

public sealed class CategoriesTests
{
    [Fact]
    public async Task Default_categories_are_copied_from_the_shipped_templates_once()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var categories = app.Get<ICategoryService>();

        // The first seed copies the templates; the second is refused with reason
        // categories_not_empty.
        var seeded = await categories.SeedDefaultsAsync();
        var again = await categories.SeedDefaultsAsync();
        var expenses = await categories.ListAsync(CategoryKinds.Expense);
        var templates = await categories.ListTemplatesAsync();

        Assert.Equal((true, false, "categories_not_empty"), (seeded.Seeded, again.Seeded, again.Reason));
        Assert.Equal(templates.Count(item => item.Kind == CategoryKinds.Expense), expenses.Count);
        Assert.Contains(expenses, item => item is { Name: "Czynsz", ParentName: "Dom", IsFixedMonthlyCost: true });
        // After seeding, every root template reports LikelyAdded.
        Assert.All(templates.Where(item => item.ParentId is null), item => Assert.True(item.LikelyAdded));
    }

    [Fact]
    public async Task Adding_a_template_subcategory_brings_its_parent_and_skips_what_exists()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var categories = app.Get<ICategoryService>();
        var templates = await categories.ListTemplatesAsync();
        var fuel = templates.Single(item => item.Name == "Paliwo");

        // Asking for the fuel subcategory alone adds it and its parent, for 2 added. Asking again
        // with both ids skips both.
        var first = await categories.AddFromTemplatesAsync([fuel.Id]);
        var second = await categories.AddFromTemplatesAsync([fuel.Id, fuel.ParentId!.Value]);

        Assert.Equal((2, 0, 0, 2), (first.Added, first.Skipped, second.Added, second.Skipped));
        // The list shows the parent first, then the subcategory with the parent's name.
        Assert.Equal([("Transport", (string?)null), ("Paliwo", "Transport")], (await categories.ListAsync()).Select(item => (item.Name, item.ParentName)));
    }

    [Fact]
    public async Task Adding_templates_skips_a_category_that_exists_twice()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var categories = app.Get<ICategoryService>();
        var fuel = (await categories.ListTemplatesAsync()).Single(item => item.Name == "Paliwo");
        var transport = new CategoryDraft(null, null, null, CategoryKinds.Expense, "Transport", true, false);
        // Saving the same draft twice leaves two roots with the same name.
        await categories.SaveAsync(transport);
        await categories.SaveAsync(transport);

        // The existing name is skipped and only the subcategory is added.
        var result = await categories.AddFromTemplatesAsync([fuel.Id]);

        Assert.Equal((1, 1), (result.Added, result.Skipped));
    }

    /// <summary>
    /// A root of the other kind, or the row named "subcategory", fails on parent_id; a
    /// whitespace-only name fails on name.
    /// </summary>
    [Theory]
    [InlineData("root-of-other-kind", "parent_id")]
    [InlineData("subcategory", "parent_id")]
    [InlineData("none", "name")]
    public async Task A_category_needs_a_name_and_a_root_parent_of_the_same_kind(string parent, string field)
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var categories = app.Get<ICategoryService>();
        var child = await app.CategoryAsync(CategoryKinds.Expense, "Jedzenie");
        // An income root is created only when the account has no income category yet.
        var income = (await categories.ListAsync(CategoryKinds.Income)).Count == 0
            ? await categories.SaveAsync(new CategoryDraft(null, null, null, CategoryKinds.Income, "Przychody", true, false))
            : null;
        int? parentId = parent switch { "root-of-other-kind" => income!.Id, "subcategory" => child, _ => null };

        var error = await Assert.ThrowsAsync<FinanceValidationException>(() => categories.SaveAsync(
            new CategoryDraft(null, parentId, null, CategoryKinds.Expense, parent == "none" ? " " : "Nowa", true, false)));

        Assert.Equal(field, error.Field);
    }

    [Fact]
    public async Task A_category_with_subcategories_cannot_get_a_parent()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var categories = app.Get<ICategoryService>();
        var draft = new CategoryDraft(null, null, null, CategoryKinds.Expense, "Dom", true, false);
        var home = await categories.SaveAsync(draft);
        await categories.SaveAsync(draft with { ParentId = home.Id, Name = "Czynsz" });
        var other = await categories.SaveAsync(draft with { Name = "Inne" });

        // Home already has a child, so giving it a parent is refused on parent_id.
        var error = await Assert.ThrowsAsync<FinanceValidationException>(() => categories.SaveAsync(draft with { Id = home.Id, ParentId = other.Id }));

        Assert.Equal("parent_id", error.Field);
    }
}
