-- Szablony celów życiowych (Cele → "Z szablonu"): grupa wieku, horyzont, kategoria i priorytet domyślny.
-- Bez szacunku kosztu i tagów; włączone i nieblokowane.
INSERT INTO life_goals_templates (id, name, description, age_group, horizon, category, priority_default, cost_estimate_pln, trigger_tags, repeatable, enabled_by_default, is_blocked, created_at, updated_at) VALUES
    ('emergency_fund', 'Poduszka finansowa', 'Zapas na 3–6 miesięcy wydatków.', '25_39', 'LT_12M', 'SAFETY', 'HIGH', NULL, NULL, 0, 1, 0, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    ('driving_license', 'Prawo jazdy', 'Kurs i egzamin na prawo jazdy.', 'U18', 'LT_12M', 'TRANSPORT', 'MEDIUM', NULL, NULL, 0, 1, 0, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    ('studies', 'Studia', 'Czesne, mieszkanie i utrzymanie w czasie studiów.', '19_24', 'MID_3_10Y', 'EDUCATION', 'HIGH', NULL, NULL, 0, 1, 0, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    ('first_car', 'Pierwszy samochód', 'Zakup używanego samochodu.', '19_24', 'MID_1_3Y', 'TRANSPORT', 'MEDIUM', NULL, NULL, 0, 1, 0, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    ('course_certificate', 'Kurs zawodowy', 'Szkolenie lub certyfikat podnoszący kwalifikacje.', '25_39', 'LT_12M', 'CAREER', 'MEDIUM', NULL, NULL, 1, 1, 0, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    ('home_down_payment', 'Wkład własny na mieszkanie', 'Wkład własny do kredytu hipotecznego.', '25_39', 'MID_3_10Y', 'HOUSING', 'HIGH', NULL, NULL, 0, 1, 0, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    ('wedding', 'Wesele', 'Ślub i przyjęcie weselne.', '25_39', 'MID_1_3Y', 'FAMILY', 'MEDIUM', NULL, NULL, 0, 1, 0, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    ('child_start', 'Narodziny dziecka', 'Wyprawka i pierwsze miesiące.', '25_39', 'LT_12M', 'FAMILY', 'HIGH', NULL, NULL, 1, 1, 0, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    ('vacation', 'Wakacje', 'Coroczny wyjazd wypoczynkowy.', '25_39', 'LT_12M', 'TRAVEL', 'LOW', NULL, NULL, 1, 1, 0, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    ('debt_payoff', 'Spłata długów', 'Spłata kart kredytowych i pożyczek konsumpcyjnych.', '25_39', 'MID_1_3Y', 'DEBT', 'HIGH', NULL, NULL, 0, 1, 0, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    ('home_renovation', 'Remont mieszkania', 'Odświeżenie lub generalny remont.', '40_50', 'MID_1_3Y', 'HOUSING', 'MEDIUM', NULL, NULL, 1, 1, 0, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    ('children_education', 'Edukacja dzieci', 'Oszczędności na naukę i studia dzieci.', '40_50', 'LONG_10Y_PLUS', 'EDUCATION', 'MEDIUM', NULL, NULL, 0, 1, 0, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    ('retirement', 'Emerytura', 'Dodatkowy kapitał na emeryturę (IKE/IKZE).', '40_50', 'LONG_10Y_PLUS', 'INVESTING', 'HIGH', NULL, NULL, 0, 1, 0, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    ('health_reserve', 'Rezerwa na zdrowie', 'Leczenie, rehabilitacja i badania.', '50_65', 'MID_1_3Y', 'HEALTH', 'HIGH', NULL, NULL, 1, 1, 0, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    ('will_and_estate', 'Testament i sprawy spadkowe', 'Notariusz i uporządkowanie spraw majątkowych.', '50_65', 'LT_12M', 'LEGAL', 'LOW', NULL, NULL, 0, 1, 0, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    ('senior_care', 'Opieka senioralna', 'Opieka nad sobą lub rodzicami w starszym wieku.', '65P', 'MID_3_10Y', 'CARE', 'MEDIUM', NULL, NULL, 0, 1, 0, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP),
    ('hobby', 'Hobby', 'Sprzęt lub zajęcia związane z pasją.', '65P', 'LT_12M', 'LIFESTYLE', 'LOW', NULL, NULL, 1, 1, 0, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP);
