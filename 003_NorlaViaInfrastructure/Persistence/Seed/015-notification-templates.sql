-- Szablony powiadomień (typy z usług przypomnień); włącza/wyłącza je administrator.
INSERT INTO notification_templates (notification_type, name, email_subject, email_body, days_before, is_enabled, created_at, updated_at) VALUES
    ('BACKUP_REMINDER', 'Przypomnienie o kopii zapasowej', 'Zrób kopię zapasową bazy', 'Ostatnia kopia zapasowa bazy jest starsza niż 7 dni.', 7, 1, datetime('now'), datetime('now')),
    ('INSURANCE_EXPIRY_UPCOMING', 'Koniec ubezpieczenia', 'Polisa wkrótce wygasa', 'Polisa {name} wygasa {date}.', 30, 1, datetime('now'), datetime('now')),
    ('INVEST_POSITION_LOSS', 'Spadek wartości pozycji', 'Pozycja spadła poniżej progu', 'Kurs {symbol} spadł o {drop}% poniżej średniej ceny zakupu.', 0, 1, datetime('now'), datetime('now')),
    ('LICENSE_EXPIRY_UPCOMING', 'Koniec licencji', 'Licencja wkrótce wygasa', 'Plik licencyjny {license_id} wygasa {date}.', 30, 1, datetime('now'), datetime('now'));
