-- Szablony projektów (Projekty → nowy projekt z szablonu) i ich pozycje planu; kwoty uzupełnia użytkownik.
INSERT INTO project_templates (id, name, description, sort_order, is_active, created_at, updated_at) VALUES
    (1, 'Remont mieszkania', 'Materiały, ekipa i wyposażenie.', 10, 1, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (2, 'Przeprowadzka', 'Transport, kaucja i pierwsze zakupy.', 20, 1, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (3, 'Wakacje', 'Dojazd, nocleg i wydatki na miejscu.', 30, 1, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (4, 'Wesele', 'Sala, oprawa i stroje.', 40, 1, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (5, 'Zakup samochodu', 'Zakup i formalności.', 50, 1, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP);

INSERT INTO project_template_items (id, template_id, type, name, planned_amount, sort_order, note, created_at, updated_at) VALUES
    (1, 1, 'EXPENSE', 'Materiały budowlane', NULL, 10, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (2, 1, 'EXPENSE', 'Robocizna', NULL, 20, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (3, 1, 'EXPENSE', 'Meble i wyposażenie', NULL, 30, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (4, 1, 'EXPENSE', 'Wywóz gruzu', NULL, 40, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (5, 2, 'EXPENSE', 'Firma przeprowadzkowa', NULL, 10, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (6, 2, 'EXPENSE', 'Kaucja', NULL, 20, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (7, 2, 'EXPENSE', 'Pierwsze zakupy do domu', NULL, 30, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (8, 3, 'EXPENSE', 'Dojazd', NULL, 10, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (9, 3, 'EXPENSE', 'Nocleg', NULL, 20, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (10, 3, 'EXPENSE', 'Wyżywienie', NULL, 30, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (11, 3, 'EXPENSE', 'Atrakcje', NULL, 40, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (12, 4, 'EXPENSE', 'Sala i catering', NULL, 10, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (13, 4, 'EXPENSE', 'Muzyka', NULL, 20, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (14, 4, 'EXPENSE', 'Fotograf', NULL, 30, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (15, 4, 'EXPENSE', 'Stroje i obrączki', NULL, 40, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (16, 4, 'INCOME', 'Prezenty od gości', NULL, 50, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (17, 5, 'EXPENSE', 'Cena samochodu', NULL, 10, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (18, 5, 'EXPENSE', 'Podatek PCC i rejestracja', NULL, 20, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (19, 5, 'EXPENSE', 'Ubezpieczenie OC/AC', NULL, 30, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    (20, 5, 'EXPENSE', 'Przegląd i serwis', NULL, 40, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP);
