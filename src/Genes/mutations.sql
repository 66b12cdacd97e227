CREATE TABLE IF NOT EXISTS patient_mutations (
    id bigint PRIMARY KEY,
    mutations jsonb NOT NULL,
    update_date timestamptz NOT NULL
);
