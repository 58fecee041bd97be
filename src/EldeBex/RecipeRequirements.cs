/*
 * Builds the crafting requirement array for a weapon definition. There is one entry per
 * ingredient, followed by three upgrader idol entries with zero amounts. Each prefab is resolved
 * through the supplied lookup, and any missing one throws instead of returning a partial recipe.
 */
using System;

namespace EldeBex {
    internal static class RecipeRequirements {
        internal static Piece.Requirement[] Create(WeaponDefinition definition, Func<string, ItemDrop> resolve) {
            // Three extra slots follow the ingredients for the idols.
            var result = new Piece.Requirement[definition.Ingredients.Length + 3];
            for (int i = 0; i < definition.Ingredients.Length; i++) {
                var ingredient = definition.Ingredients[i];
                ItemDrop material = resolve(ingredient.Prefab);
                if (material is null) throw new InvalidOperationException("Missing required material " + ingredient.Prefab);
                // The base amount comes from the ApprovedCosts lookup for the weapon kind and
                // prefab. The per-level amount comes from the definition's own ingredient amount.
                result[i] = new Piece.Requirement { m_resItem = material, m_amount = ApprovedCosts.Amount(definition.Kind, ingredient.Prefab, 1), m_amountPerLevel = ingredient.Amount, m_recover = true };
            }
            for (int i = 0; i < 3; i++) {
                // With i from 0 to 2, this yields Upgrader5Weapon, Upgrader6Weapon and
                // Upgrader7Weapon.
                string idol = "Upgrader" + (i + 5) + "Weapon";
                ItemDrop resource = resolve(idol);
                if (resource is null) throw new InvalidOperationException("Missing battle idol " + idol);
                // Idols are marked as upgrader resources with no cost and no recovery, so they are
                // asked for but never consumed or returned.
                result[definition.Ingredients.Length + i] = new Piece.Requirement { m_resItem = resource, m_amount = 0,
                    m_amountPerLevel = 0, m_upgraderResource = true, m_recover = false };
            }
            return result;
        }
    }
}
