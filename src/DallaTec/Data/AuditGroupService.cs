/*
 * Keeps review groups in audit_groups, each tied to a script category id and a product label. List
 * returns groups newest first with per-status draft counts. Save creates or renames a group after
 * checking that a given category exists. Delete removes a group and its drafts.
 */
using System.Text.Json;

namespace DallaTec.Data;

/// 话术审核台的审核组：一组待审话术，对应一个话术分类（发布时写进去）和一个商品。
public static class AuditGroupService
{
    public static object List()
    {
        using var conn = AppDb.Open();
        using var cmd = conn.CreateCommand();
        // The LEFT JOIN keeps groups whose category row is missing, with an empty category name;
        // the four subqueries count drafts per status.
        cmd.CommandText = @"SELECT g.id, g.name, g.category_id, COALESCE(c.name,''), g.product, g.created_at,
  (SELECT COUNT(*) FROM audit_drafts d WHERE d.group_id=g.id AND d.status='pending'),
  (SELECT COUNT(*) FROM audit_drafts d WHERE d.group_id=g.id AND d.status='approved'),
  (SELECT COUNT(*) FROM audit_drafts d WHERE d.group_id=g.id AND d.status='rejected'),
  (SELECT COUNT(*) FROM audit_drafts d WHERE d.group_id=g.id AND d.status='published')
FROM audit_groups g LEFT JOIN categories c ON c.id=g.category_id ORDER BY g.id DESC";
        var groups = new List<object>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            groups.Add(new
            {
                id = r.GetInt64(0), name = r.GetString(1), categoryId = r.GetInt64(2), categoryName = r.GetString(3),
                product = r.GetString(4), createdAt = r.GetString(5),
                pending = r.GetInt64(6), approved = r.GetInt64(7), rejected = r.GetInt64(8), published = r.GetInt64(9),
            });
        return new { ok = true, groups };
    }

    /// 新建或改名；args: id?, name, categoryId, product。分类必须存在（发布要往里写）。
    public static object Save(JsonElement args)
    {
        var name = DeskArgs.Str(args, "name");
        if (name.Length == 0) return new { ok = false, error = "审核组要有名字" };
        var cat = DeskArgs.Long(args, "categoryId");
        using var conn = AppDb.Open();
        // A categoryId of 0 or less skips the check, so a group can be saved without a category;
        // Publish then refuses its drafts.
        if (cat > 0)
        {
            using var chk = conn.CreateCommand();
            chk.CommandText = "SELECT COUNT(*) FROM categories WHERE id=$c";
            chk.Parameters.AddWithValue("$c", cat);
            if (Convert.ToInt64(chk.ExecuteScalar()) == 0) return new { ok = false, error = "没有这个话术分类" };
        }
        var id = DeskArgs.Long(args, "id");
        using var cmd = conn.CreateCommand();
        cmd.CommandText = id > 0
            ? "UPDATE audit_groups SET name=$n, category_id=$c, product=$p WHERE id=$id; SELECT changes();"
            : "INSERT INTO audit_groups(name,category_id,product) VALUES($n,$c,$p); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$c", cat);
        cmd.Parameters.AddWithValue("$p", DeskArgs.Str(args, "product"));
        // $id is bound for inserts too, where the statement does not use it.
        cmd.Parameters.AddWithValue("$id", id);
        var n = Convert.ToInt64(cmd.ExecuteScalar());
        if (id > 0 && n == 0) return new { ok = false, error = "没有这个审核组" };
        return new { ok = true, id = id > 0 ? id : n };
    }

    /// 删组连同组里的稿子；已发布进话术库的话术不动。
    public static object Delete(long id)
    {
        using var conn = AppDb.Open();
        using var cmd = conn.CreateCommand();
        // Drafts go first. changes() reports only the last DELETE, so the result says whether the
        // group row existed. Published scripts live in the scripts table and are untouched.
        cmd.CommandText = "DELETE FROM audit_drafts WHERE group_id=$id; DELETE FROM audit_groups WHERE id=$id; SELECT changes();";
        cmd.Parameters.AddWithValue("$id", id);
        if (Convert.ToInt64(cmd.ExecuteScalar()) == 0) return new { ok = false, error = "没有这个审核组" };
        return new { ok = true };
    }
}
