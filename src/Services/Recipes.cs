using System.IO;
using System.IO.Compression;

namespace AionDropTracker.Services;

/// <summary>
/// Рецепты крафта из recipes.gz («Aion Client Library»): каждый прибит к ремеслу, уровню мастерства
/// и чертежу, а ещё разворачиваем цепочку до сырья целиком — для «Крафт для охоты» нужен список материалов.
/// </summary>
public class Recipes
{
    private static readonly string Path = System.IO.Path.Combine(AppContext.BaseDirectory, "recipes.gz");

    private readonly List<Recipe> _all = new();

    // Без перебора всей базы на каждый предмет: по продукту — за один лениво прочитанный .gz.
    private readonly Dictionary<int, List<Recipe>> _byProduct = new();
    // По свитку — одна строка на рецепт, ключом id книги: из неё и берём, чему учит.
    private readonly Dictionary<int, Recipe> _byScroll = new();
    private readonly Dictionary<int, Recipe> _byCrit = new();
    private bool _loaded;

    public Recipe Teaches(int scrollItemId) { Load(); return _byScroll.TryGetValue(scrollItemId, out var r) ? r : null; }

    /// <summary>Число всех рецептов в базе.</summary>
    public int Count { get { Load(); return _all.Count; } }

    public IReadOnlyList<Recipe> For(int product)
    {
        Load();
        return _byProduct.TryGetValue(product, out var r) ? r : Array.Empty<Recipe>();
    }

    /// <summary>Рецепты, чей продукт (или крит-продукт) содержит строку поиска в названии
    /// предмета; каждый предмет попадает в выдачу один раз.</summary>
    public List<(int item, Recipe recipe)> Find(string like, ClientNames names, int max)
    {
        Load();
        // Queries shorter than two characters after trimming return nothing.
        if (like.Trim().Length < 2) return new();
        var q = like.Trim();
        var seen = new HashSet<int>();
        var hits = new List<(int Product, Recipe Recipe)>();
        foreach (var r in _all)
            foreach (var id in r.Crit != 0 ? new[] { r.Product, r.Crit } : new[] { r.Product })
            {
                var n = names.ItemName(id);
                if (n == null || !n.Contains(q, StringComparison.OrdinalIgnoreCase))
                    continue;
                // An item matched through several recipes is listed once, with the first recipe
                // found in file order.
                if (!seen.Add(id))
                    continue;
                hits.Add((id, r));
                if (hits.Count >= max)
                    return hits;
            }
        return hits;
    }

    // Ремесло — локализованным названием.
    public static string Trade(string skill) => skill.ToLowerInvariant() switch
    {
        "tailoring" => Lang.L("cs493"), "armorsmith" => Lang.L("cs494"),
        "weaponsmith" => Lang.L("cs495"), "handiwork" => Lang.L("cs496"),
        "alchemy" => Lang.L("cs497"), "cooking" => Lang.L("cs498"), "convert" => Lang.L("cs499"),
        _ => skill
    };

    public record Step(int Depth, int Item, long Count, bool Craftable, int RecipeId);

    /// <summary>Разворачиваем предмет в сырьё. deepest — сколько слоёв раскрывать.</summary>
    public List<Step> Unfold(int product, long howMany, int deepest = 6)
    {
        Load();
        var steps = new List<Step>();
        Walk(product, howMany, 0, new HashSet<int>(), steps, deepest);
        return steps;
    }

    /// <summary>Первый рецепт предмета, не являющийся преобразованием; если такого нет — рецепт,
    /// у которого этот предмет выходит критом.</summary>
    public Recipe Best(int product)
    {
        foreach (var r in For(product))
            if (!IsConversion(r.Skill))
                return r;
        // Conversion recipes are skipped as the main route; the fallback is the first recipe in
        // the file that yields this item as a crit.
        return _byCrit.GetValueOrDefault(product);
    }

    /// <summary>Предмет получается рецептом только как крит-продукт.</summary>
    public static bool ByCrit(Recipe recipe, int item) => recipe.Product != item;

    /// <summary>Сколько штук предмета даёт один запуск рецепта.</summary>
    public static int Yield(Recipe recipe, int item) => ByCrit(recipe, item) ? 1 : Math.Max(1, recipe.Made);

    /// <summary>Сколько запусков нужно, чтобы набрать need штук.</summary>
    public static long Runs(long need, int yield) => (need + yield - 1) / Math.Max(1, yield);

    public static bool IsConversion(string skill) =>
        skill.Equals("convert", StringComparison.OrdinalIgnoreCase) ||
        skill.StartsWith("Преобраз", StringComparison.OrdinalIgnoreCase);

    private void Walk(int item, long need, int depth, HashSet<int> onTheWay, List<Step> into, int deepest)
    {
        List<Recipe> rs = Best(item) is { } b ? new() { b } : new(); // лучший рецепт предмета, если он есть
        // An item is not unfolded when it has no recipe, is at the depth limit, or repeats on its
        // own path; Shopping then counts it as raw.
        bool fold = rs.Count > 0 && depth < deepest && !onTheWay.Contains(item);
        into.Add(new Step(depth, item, need, fold, fold ? rs[0].Id : 0));
        if (!fold)
            return;
        var r = rs[0];
        // Ceiling of need over yield, and ingredients scale by runs: 7 wanted at 3 per run is 3
        // runs, so an ingredient taking 2 per run needs 6.
        long runs = Runs(need, Yield(r, item));
        // Marks only the current path, to stop cycles. It is removed afterwards so the same item
        // can still unfold in a sibling branch.
        onTheWay.Add(item);
        foreach (var (id, c) in r.Needs)
            Walk(id, runs * c, depth + 1, onTheWay, into, deepest);
        onTheWay.Remove(item);
    }

    /// <summary>Этап крафта: что делать, сколько, каким ремеслом и из чего.</summary>
    public record Stage(int Order, int Item, long Make, string Skill, int Point,
                        IReadOnlyList<(int Item, long Count)> Needs);

    /// <summary>Чему что после чего: глубины уровней — по тому, от чего предмет зависит, а не по
    /// числу приставок в названии. Этапы идут от самых глубоких деталей к самому продукту.</summary>
    public List<Stage> Stages(int product, long howMany, int deepest = 8)
    {
        Load();
        var depth = new Dictionary<int, int>();
        Depth(product, 0, new HashSet<int>());

        // Потребность спускаем от продукта к деталям, по возрастанию глубины.
        var need = new Dictionary<int, long>{[product] = howMany};
        // Every consumer of an item has a smaller depth, because depth is the longest path from
        // the product. So going in ascending order, an item's need is fully summed before it is
        // spread to its ingredients.
        foreach (var id in depth.Keys.OrderBy(i => depth[i]))
        {
            var r = Best(id);
            if (r == null || !need.TryGetValue(id, out var n) || n <= 0)
                continue;
        long runs1 = Runs(n, Yield(r, id));
            foreach (var (ing, c) in r.Needs)
                need[ing] = need.GetValueOrDefault(ing) + runs1 * c;
        }

        var stages = new List<Stage>();
        foreach (var id in depth.Keys.OrderByDescending(i => depth[i]))
        {
            var r = Best(id);
            if (r == null || !need.TryGetValue(id, out var runs) || runs <= 0)
                continue;
        // Rounded up to whole runs, so Make can exceed the need: 7 needed at yield 3 gives 3 runs
        // and Make 9.
        var runs2 = Runs(runs, Yield(r, id));
            stages.Add(new Stage(stages.Count + 1, id, runs2 * Yield(r, id), r.Skill, r.Point,
                r.Needs.Select(n => (n.Item1, runs2 * (long)n.Item2)).ToList()));
        }
        return stages;

        // Глубина предмета — самый длинный путь до него от продукта, не глубже deepest.
        void Depth(int item, int level, HashSet<int> onTheWay)
        {
            if (level > deepest || onTheWay.Contains(item))
                return;
            // Keep the largest level seen, so an item shared by a short and a long branch is
            // placed at the long one.
            if (depth.TryGetValue(item, out var d) && d >= level)
                return;
            depth[item] = level;
            var r = Best(item);
            if (r == null)
                return;
            onTheWay.Add(item);
            foreach (var (ing, _) in r.Needs)
                Depth(ing, level + 1, onTheWay);
            onTheWay.Remove(item);
        }
    }

    /// <summary>Из верхнего предмета убираем всё, что по пути уходит в детали, — останется только
    /// сырьё, суммированное по предметам, самое нужное сверху.</summary>
    public List<(int Item, long Count)> Shopping(int product, long howMany, int deepest = 6)
    {
        var total = new Dictionary<int, long>();
        foreach (var s in Unfold(product, howMany, deepest))
            if (!s.Craftable)
                total[s.Item] = total.GetValueOrDefault(s.Item) + s.Count;
        return total.Select(p => (Item: p.Key, Count: p.Value)).OrderByDescending(p => p.Count).ToList();
    }

    private void Load()
    {
        if (_loaded)
            return;
        // Set before reading, so a missing file, a wrong header or a failure is never retried, and
        // lookups stay empty.
        _loaded = true;
        try
        {
            if (!File.Exists(Path))
                return;
            using var file = File.OpenRead(Path);
            using var gz = new GZipStream(file, CompressionMode.Decompress);
            using var reader = new StreamReader(gz);
            // The first line must carry the format tag, or nothing is loaded.
            if (reader.ReadLine()?.StartsWith("aion-recipes") != true)
                return;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var cols = line.Split('\t');
                if (cols.Length < 6)
                    continue;
                var needs = new List<(int, int)>();
                // Ingredients are "id:count" pairs separated by ';'. Malformed pairs are dropped,
                // and a row with none left is skipped.
                foreach (var part in cols[5].Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = part.Split(':');
                    if (kv.Length == 2 && int.TryParse(kv[0], out var ing) && int.TryParse(kv[1], out var cnt))
                        needs.Add((ing, cnt));
                }
                if (needs.Count == 0)
                    continue;
                // Unparsable id, product, made or point become 0.
                int.TryParse(cols[0], out var id);
                int.TryParse(cols[1], out var product);
                int.TryParse(cols[2], out var made);
                int.TryParse(cols[4], out var point);
                var scroll = cols.Length > 6 && int.TryParse(cols[6], out var s) ? s : 0;
                var crit = cols.Length > 7 && int.TryParse(cols[7], out var c) ? c : 0;
                var r = new Recipe(id, product, Math.Max(1, made), cols[3], point, needs, scroll, crit);
                _all.Add(r);
                if (!_byProduct.TryGetValue(product, out var list))
                    _byProduct[product] = list = new List<Recipe>();
                list.Add(r);
                // A later row for the same scroll replaces the earlier one.
                if (scroll != 0)
                    _byScroll[scroll] = r;
                // Only the first recipe seen for a crit item is kept.
                if (crit != 0 && !_byCrit.ContainsKey(crit))
                    _byCrit[crit] = r;
            }
        }
        catch
        {
            // Clears partial data so a failed read leaves no half-built indexes.
            _all.Clear();
            _byProduct.Clear();
            _byScroll.Clear();
            _byCrit.Clear();
        }
    }
}
