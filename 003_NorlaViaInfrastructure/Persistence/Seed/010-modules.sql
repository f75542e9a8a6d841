-- Moduły programu (klucze z menu i PermissionService), role administratorów i plan PREMIUM.
-- gpw_alpha dodaje GpwAlphaModulesSchema; jako dodatek wymaga licencji, która go obejmuje.
INSERT INTO modules (module_key, label, sort_order, is_enabled) VALUES
    ('accounts', 'Stan kont', 10, 1),
    ('finance', 'Finanse osobiste', 20, 1),
    ('assets', 'Majątek', 25, 1),
    ('invest', 'Inwestycje', 30, 1),
    ('portfolio_goals_manage', 'Cele portfela', 40, 1),
    ('projects', 'Projekty', 50, 1),
    ('planer', 'Planer', 60, 1),
    ('rentals', 'Wynajem', 70, 1),
    ('notifications', 'Powiadomienia', 80, 1),
    ('admin_tools', 'Narzędzia administracyjne', 90, 1),
    ('global_functions', 'Funkcje globalne', 95, 1);

INSERT INTO role_modules (role, module_key, allowed)
SELECT 'ADMINISTRATOR', module_key, 1 FROM modules
UNION ALL
SELECT 'ADMIN', module_key, 1 FROM modules;

INSERT INTO plan_modules (plan_code, module_key, allowed) VALUES
    ('PREMIUM', 'accounts', 1),
    ('PREMIUM', 'finance', 1),
    ('PREMIUM', 'assets', 1),
    ('PREMIUM', 'invest', 1),
    ('PREMIUM', 'portfolio_goals_manage', 1),
    ('PREMIUM', 'projects', 1),
    ('PREMIUM', 'planer', 1),
    ('PREMIUM', 'rentals', 1);
