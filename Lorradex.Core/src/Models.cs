/*
 * Immutable records carry party detection and term review results; a PartyAssignment's RoleIndex
 * selects its label from the owning TwoPartyResult's RoleTaxonomy.
 */
using System;
using System.Collections.Generic;

namespace Lorradex.Core
{
    public record ImportantTerm(
        string Title,
        string StartAnchor,
        string EndAnchor,
        bool ShortSpan,
        string Explanation,
        bool SelfCheck,
        double PositionHint)
    {
        /// <summary>
        /// A null Title yields an empty string rather than throwing.
        /// </summary>
        public string TitleDisplay => (Title ?? "").ToUpperInvariant();
    }

    public record ReviewResult(
        string DocType,
        string Perspective,
        List<ImportantTerm> Terms);

    /// <summary>
    /// RoleIndex must lie within RoleTaxonomy's bounds when labels are built.
    /// </summary>
    public record PartyAssignment(
        string PartyName,
        int RoleIndex);

    public record TwoPartyResult(
        string DocType,
        List<string> RoleTaxonomy,
        List<PartyAssignment> Assignments);

    public record Entity(
        string Text,
        string Label);

    public record EntitiesResult(
        List<Entity> Entities);
}
