using System;
using LORVENIA.Dal.Models;

namespace LORVENIA.Bll.Extensions;

/// <summary>
/// Extension-методы для IExpert.
/// </summary>
public static class ExpertNameExtensions {
    /// <summary>
    /// Формирует нормализованное имя эксперта.
    /// </summary>
    /// <param name="expert">Эксперт.</param>
    /// <returns>Имя в нижнем регистре, части которого разделены символом подчёркивания.</returns>
    public static string NormalizedName(this IExpert expert) {
        // A null expert yields an empty string instead of throwing.
        if (expert is null) return string.Empty;
        // The order is first, last, then middle name, e.g. "ivan_petrov_sergeevich"; ToLower uses
        // the current culture.
        var name = expert.FirstName.ToLower() + "_" + expert.LastName.ToLower();
        if (expert.MiddleName != null && expert.MiddleName != string.Empty)
            name += "_" + expert.MiddleName.ToLower();
        return name;
    }
}
